// Stands in for the API server behind KDCAPIClient.Post. Only the endpoint the program calls is
// served, in process: "x12/import271" imports the 271 files of a folder into the eligibility
// table, as the form's own 271 import does, and answers with a message counting them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CMN;
using DBMapper;
using TELBELIA.DomainModel.Billing;
using X12N;

namespace TELBELIA.API
{
    public static class KDCAPIClient
    {
        /// <summary>The reply is a T whose "message" property holds the answer text.</summary>
        public static T Post<T>(object body, string relativeUrl)
        {
            if (relativeUrl != "x12/import271")
                throw new NotSupportedException("Endpoint not served here: " + relativeUrl);

            var folder = (string)body.GetType().GetProperty("folder").GetValue(body);
            var files = Directory.GetFiles(folder);
            var count = Import271(files);

            var reply = (T)Activator.CreateInstance(typeof(T), true);
            typeof(T).GetProperty("message").SetValue(reply, $"Imported {count} eligibility records from {files.Length} files.");
            return reply;
        }

        /// <summary>
        /// Eligible only with an active "MC" benefit; the date is the benefit's start date, the
        /// inactive MC benefit's when both have one. Rows and the client refresh share one transaction.
        /// </summary>
        private static int Import271(string[] files)
        {
            var list = new List<Eligibility>();
            foreach (var file in files)
            {
                var parser = new X12Parser271(File.ReadAllText(file));
                parser.Parse();
                foreach (X12Parser271.Client c in parser.Clients)
                {
                    var e = new Eligibility
                    {
                        Member = c.Medicaid, Address1 = c.Address, Address2 = c.CountyCode, LastName = Name(c.LastName), FirstName = Name(c.FirstName),
                        MiddleName = Name(c.MiddleName), City = c.City, State = c.State, Zip = c.Zip, DOB = c.Birthday, Codes = c.Codes, Date = c.Date.Value, Sex = c.Sex
                    };
                    var active = c.EBRecords.FirstOrDefault(s => s.IsActive && s.InsuranceTypeCode == "MC");
                    var inactive = c.EBRecords.FirstOrDefault(s => s.IsInactive && s.InsuranceTypeCode == "MC");
                    e.IsEligibile = active != null;
                    e.Date = inactive?.StartDate ?? active?.StartDate ?? e.Date;
                    list.Add(e);
                }
            }
            if (list.Any())
            {
                var db = Adapt.Open;
                var t = db.BeginTransaction();
                try
                {
                    SaverWC.FastInsertOnDuplicateUpdate(list, db, t);
                    DB.Command("update telbelia_global.client c left outer join kdcbilling.vlasteligibility le ON le.medicaid = c.medicaid left outer join kdcbilling.eligibility e on e.member = le.medicaid and e.date = le.lastdate set c.eligible = e.eligible, c.eligibilitydate = e.date", db, t).ExecuteNonQuery();
                    t.Commit();
                }
                catch
                {
                    t.Rollback();
                    throw;
                }
            }
            return list.Count;
        }

        private static string Name(string name)
        {
            return string.IsNullOrEmpty(name) ? name : Regex.Replace(name, " +", " ").Trim();
        }
    }
}
