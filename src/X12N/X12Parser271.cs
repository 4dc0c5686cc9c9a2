using System;
using System.Collections.Generic;
using System.Linq;

namespace X12N
{
    /// <summary>
    /// The 271 (eligibility benefit response, 005010X279A1) transactions of an interchange: one
    /// Client per subscriber or dependent HL with its demographic segments and EB benefits.
    /// </summary>
    public class X12Parser271 : X12Parser
    {
        public class Client
        {
            public string Medicaid { get; set; }        // NM1*IL NM109
            public string LastName { get; set; }        // NM103
            public string FirstName { get; set; }       // NM104
            public string MiddleName { get; set; }      // NM105
            public string Address { get; set; }         // N301, N302 after a space
            public string City { get; set; }            // N401
            public string State { get; set; }           // N402
            public string Zip { get; set; }             // N403
            public string CountyCode { get; set; }      // N406 when N405 is "CY"
            public DateTime Birthday { get; set; }      // DMG02
            public string Sex { get; set; }             // DMG03
            /// <summary>The distinct EB05 plan coverage descriptions, joined by ",".</summary>
            public string Codes { get; set; }
            /// <summary>The subscriber's first DTP date (start of a range), else the response's BHT04 date.</summary>
            public DateTime? Date { get; set; }
            public List<EB> EBRecords { get; } = new List<EB>();
        }

        public class EB
        {
            internal string Code;                       // EB01
            internal string PlanCoverage;               // EB05
            /// <summary>EB01 1-5: active coverage (also capitated or pending investigation).</summary>
            public bool IsActive => Code != null && "1 2 3 4 5".Split(' ').Contains(Code);
            /// <summary>EB01 6-8: inactive (also pending eligibility update or investigation).</summary>
            public bool IsInactive => Code != null && "6 7 8".Split(' ').Contains(Code);
            public string InsuranceTypeCode { get; set; }   // EB04, "MC" is Medicaid
            /// <summary>The first DTP after the EB (start of a range).</summary>
            public DateTime? StartDate { get; set; }
        }

        public List<Client> Clients { get; } = new List<Client>();

        public X12Parser271(string text) : base(text)
        {
        }

        public void Parse()
        {
            Clients.Clear();
            foreach (var t in Transactions.Where(t => t.Type == "271"))
            {
                DateTime? created = null;
                Client c = null;
                EB eb = null;
                var clients = new List<Client>();
                foreach (var s in t.Segments)
                {
                    switch (s[0])
                    {
                        case "BHT":
                            created = Date(El(s, 4));
                            break;
                        case "HL":
                            // HL03 22 is a subscriber, 23 a dependent; 20 and 21 are the source and receiver.
                            c = El(s, 3) == "22" || El(s, 3) == "23" ? new Client() : null;
                            if (c != null)
                                clients.Add(c);
                            eb = null;
                            break;
                        case "EB":
                            if (c == null)
                                break;
                            eb = new EB { Code = El(s, 1), InsuranceTypeCode = El(s, 4), PlanCoverage = El(s, 5) };
                            c.EBRecords.Add(eb);
                            break;
                        case "DTP":
                            if (eb != null)
                                eb.StartDate = eb.StartDate ?? Date(El(s, 3));
                            else if (c != null)
                                c.Date = c.Date ?? Date(El(s, 3));
                            break;
                    }
                    // Names and addresses after the first EB belong to benefit contacts (loop 2120).
                    if (c == null || eb != null)
                        continue;
                    switch (s[0])
                    {
                        case "NM1":
                            if (El(s, 1) != "IL" && El(s, 1) != "03")
                                break;
                            c.LastName = El(s, 3);
                            c.FirstName = El(s, 4);
                            c.MiddleName = El(s, 5);
                            c.Medicaid = El(s, 9);
                            break;
                        case "N3":
                            c.Address = El(s, 2) == null ? El(s, 1) : El(s, 1) + " " + El(s, 2);
                            break;
                        case "N4":
                            c.City = El(s, 1);
                            c.State = El(s, 2);
                            c.Zip = El(s, 3);
                            if (El(s, 5) == "CY")
                                c.CountyCode = El(s, 6);
                            break;
                        case "DMG":
                            c.Birthday = Date(El(s, 2)) ?? default(DateTime);
                            c.Sex = El(s, 3);
                            break;
                    }
                }
                foreach (var x in clients)
                {
                    x.Date = x.Date ?? created;
                    x.Codes = string.Join(",", x.EBRecords.Select(e => e.PlanCoverage).Where(p => p != null).Distinct());
                }
                Clients.AddRange(clients);
            }
        }
    }
}
