/*
 * Writes X12 files for the state portal and reads and writes cloud data for the portal robots.
 * Create270File and Prepare837p build their body segments with Seg, wrap them with Envelope, and
 * save them with Write under the X12Folder setting, returning the path. Sender and receiver ids
 * and names come from app settings through Setting. GetMMISPasswords reads the credential table
 * either from the local database or through the cloud HTTP connection. DownloadResults copies
 * finished robot results into the ResultsFolder setting.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CMN;
using DBMapper;
using TELBELIA.DomainModel.Billing;
using TELBELIA.Persistence.Facade.Cloud.Common;

namespace TELBELIA.EligibilityHelper
{
    /// <summary>
    /// MMIS logins, the X12 270 and 837P files sent to the state portal, and the robot results.
    /// X12 layouts follow ASC X12 005010 (270: X279A1, 837P: X222A1); the envelope ids are the
    /// settings X12SenderId/X12SenderName (submitter) and X12ReceiverId/X12ReceiverName (payer).
    /// </summary>
    public class Engine
    {
        public static List<MMISCredential> GetMMISPasswords(bool cloud)
        {
            // {0} is the schema prefix: "kdcbilling." for the local database, and empty for the
            // cloud query.
            const string sql = "select Login, Password, SecretCode, ProviderId from {0}mmis_credential order by ProviderId, Login";
            if (!cloud)
            {
                using (var conn = Adapt.Open)
                    return Mapper.Select<MMISCredential>(conn, null, string.Format(sql, "kdcbilling."));
            }
            var error = "";
            var rows = new HTTPConnection().Execute(string.Format(sql, ""), null, ref error, true);
            if (rows == null)
                throw new Exception(error);
            // Cloud rows are mapped by hand. The as casts give null for a DBNull or non-string
            // cell instead of throwing.
            return rows.Rows.Cast<DataRow>().Select(r => new MMISCredential
            {
                Login = r["Login"] as string,
                Password = r["Password"] as string,
                SecretCode = r["SecretCode"] as string,
                ProviderId = r["ProviderId"] as string
            }).ToList();
        }

        public static void ShowAllMMISPasswords()
        {
            var form = new Form { Text = "MMIS passwords", Width = 700, Height = 400 };
            form.Controls.Add(new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                DataSource = GetMMISPasswords(ConnectConfig.ConnectToCloud)
            });
            form.Show();
        }

        public static void Prepare270(List<KeyValuePair<string, DateTime>> list)
        {
            MessageBox.Show("Saved to " + Create270File(list));
        }

        /// <summary>An eligibility inquiry with one subscriber per distinct (Medicaid, date).</summary>
        public static string Create270File(List<KeyValuePair<string, DateTime>> list)
        {
            // Milliseconds from DateTime.Now, kept below 1,000,000,000 so the number fits the
            // nine-digit ISA control field. It also names the file and starts each trace number.
            var control = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond % 1000000000;
            var body = new List<string>
            {
                Seg("BHT", "0022", "13", control.ToString(), DateTime.Now.ToString("yyyyMMdd"), DateTime.Now.ToString("HHmm")),
                Seg("HL", "1", "", "20", "1"),
                Seg("NM1", "PR", "2", Setting("X12ReceiverName"), "", "", "", "", "PI", Setting("X12ReceiverId")),
                Seg("HL", "2", "1", "21", "1"),
                Seg("NM1", "1P", "2", Setting("X12SenderName"), "", "", "", "", "SV", Setting("X12SenderId"))
            };
            // HL 1 and 2 are taken by the payer and the submitter, so each subscriber gets the
            // next id with 2 as its parent. The third item is HL 5, and its trace number ends in
            // -3.
            var hl = 2;
            // Distinct on KeyValuePair compares both Medicaid and date. The same member on two
            // dates gives two subscribers, while a repeated pair is sent once.
            foreach (var item in list.Distinct())
            {
                hl++;
                body.Add(Seg("HL", hl.ToString(), "2", "22", "0"));
                body.Add(Seg("TRN", "1", $"{control}-{hl - 2}", Setting("X12SenderId")));
                body.Add(Seg("NM1", "IL", "1", "", "", "", "", "", "MI", item.Key));
                body.Add(Seg("DTP", "291", "D8", item.Value.ToString("yyyyMMdd")));
                body.Add(Seg("EQ", "30"));
            }
            return Write($"270-{control}.txt", Envelope("HS", "270", "005010X279A1", control, body));
        }

        /// <summary>
        /// One claim per provider, Medicaid and date, under one billing provider per provider. The
        /// claim frequency is 1 for a new claim, 7 for an adjustment and 8 for a void; those two
        /// carry the line's last paid ICN as the original reference (REF*F8). force and
        /// delayBilling change nothing here: the callers choose the lines.
        /// </summary>
        public static string Prepare837p(ServiceLine[] lines, uint tcn, ClaimType type, bool force, bool delayBilling)
        {
            var frequency = type == ClaimType.VOID ? "8" : type == ClaimType.ADJUSTMENT ? "7" : "1";
            var body = new List<string>
            {
                Seg("BHT", "0019", "00", tcn.ToString(), DateTime.Now.ToString("yyyyMMdd"), DateTime.Now.ToString("HHmm"), "CH"),
                Seg("NM1", "41", "2", Setting("X12SenderName"), "", "", "", "", "46", Setting("X12SenderId")),
                Seg("NM1", "40", "2", Setting("X12ReceiverName"), "", "", "", "", "46", Setting("X12ReceiverId"))
            };
            var hl = 0;
            // HL ids count up across the whole file: a provider takes the next id, and its claims
            // take the following ones with the provider's id as parent. For example, two providers
            // with two claims each give 1, 2, 3 and then 4, 5, 6.
            foreach (var provider in lines.GroupBy(l => l.Provider))
            {
                var providerHL = ++hl;
                body.Add(Seg("HL", providerHL.ToString(), "", "20", "1"));
                body.Add(Seg("NM1", "85", "2", provider.Key));
                body.Add(Seg("REF", "G2", provider.Key));
                // Member data, place of service, the claim id and the reference ICN come from the
                // claim's first line only.
                foreach (var claim in provider.GroupBy(l => new { l.Medicaid, l.ServiceDate }))
                {
                    var first = claim.First();
                    // Without eligibility data the member is named by Medicaid alone. The name
                    // elements are then empty, and the address and birth segments are left out.
                    var e = first.Eligibility ?? new Eligibility { Member = first.Medicaid };
                    body.Add(Seg("HL", (++hl).ToString(), providerHL.ToString(), "22", "0"));
                    body.Add(Seg("SBR", "P", "18", "", "", "", "", "", "", "MC"));
                    body.Add(Seg("NM1", "IL", "1", e.LastName?.Trim(), e.FirstName?.Trim(), "", "", "", "MI", e.Member));
                    if (!string.IsNullOrEmpty(e.Address1))
                    {
                        body.Add(Seg("N3", e.Address1));
                        body.Add(Seg("N4", e.City, e.State, e.Zip));
                    }
                    if (e.DOB != default(DateTime))
                        body.Add(Seg("DMG", "D8", e.DOB.ToString("yyyyMMdd"), e.Sex));
                    body.Add(Seg("NM1", "PR", "2", Setting("X12ReceiverName"), "", "", "", "", "PI", Setting("X12ReceiverId")));
                    body.Add(Seg("CLM", $"{tcn}-{first.Id}", Money(claim.Sum(l => l.ToBill)), "", "", $"{first.Place}:B:{frequency}", "Y", "A", "Y", "Y"));
                    if (frequency != "1")
                        body.Add(Seg("REF", "F8", first.LastPaidICN.ToString()));
                    // The first non-empty PA number among the claim's lines is used, and lines
                    // without a PAItem are passed over.
                    var pa = claim.Select(l => l.PAItem?.PA).FirstOrDefault(p => !string.IsNullOrEmpty(p));
                    if (pa != null)
                        body.Add(Seg("REF", "G1", pa));
                    if (!string.IsNullOrEmpty(first.LockInREF))
                        body.Add(Seg("REF", "9F", first.LockInREF));
                    // ICD-10 codes (ABK/ABF) from the ICD-10 date on, ICD-9 (BK/BF) before; no dots.
                    var icd10 = first.ServiceDate >= ServiceEvent.ICD10Date;
                    // Codes are merged in line order, duplicates are dropped, and at most 12 are
                    // kept. With none, no HI segment is written.
                    var codes = claim.SelectMany(l => l.ICDForBilling()).Distinct().Take(12).ToList();
                    // The first code takes the principal qualifier and the rest the other
                    // qualifier, with dots removed, so A12.3 becomes A123.
                    if (codes.Any())
                        body.Add(Seg(new[] { "HI" }.Concat(codes.Select((c, i) => (i == 0 ? (icd10 ? "ABK:" : "BK:") : (icd10 ? "ABF:" : "BF:")) + c.Replace(".", ""))).ToArray()));
                    // Every service line points at the first codes, at most four; with no codes it
                    // still points at 1. Two codes give 1:2, and seven give 1:2:3:4.
                    var pointers = string.Join(":", Enumerable.Range(1, Math.Min(4, Math.Max(1, codes.Count))));
                    var lx = 0;
                    foreach (var line in claim)
                    {
                        // The modifier comes from the calculated rate, not from the line's Mod.
                        // Without one, the procedure is HC: and the CPT alone.
                        var modifier = line.CalculatedRate?.Modifier;
                        body.Add(Seg("LX", (++lx).ToString()));
                        body.Add(Seg("SV1", "HC:" + line.CPT + (string.IsNullOrEmpty(modifier) ? "" : ":" + modifier), Money(line.ToBill), "UN", line.Units.ToString(), "", "", pointers));
                        body.Add(Seg("DTP", "472", "D8", line.ServiceDate.ToString("yyyyMMdd")));
                    }
                }
            }
            var prefix = type == ClaimType.VOID ? "VOID" : type == ClaimType.ADJUSTMENT ? "ADJUST" : "CLAIM";
            return Write($"837P-{prefix}{tcn}.txt", Envelope("HC", "837", "005010X222A1", tcn, body));
        }

        /// <summary>
        /// Saves the result of every finished task (finished within from..to, a null date leaving
        /// that end open) as "id-type-provider.txt" in the ResultsFolder setting.
        /// </summary>
        public static void DownloadResults(HTTPConnection conn, DateTime? from, DateTime? to)
        {
            var error = "";
            // The upper bound is the day after to, exclusive, and both dates are cut to midnight.
            // As a result, a task finished at any time on the to day is included.
            var rows = conn.Execute("select Id, Type, Provider, Result from billing__tasks where State = 'DONE' and (@from is null or Finished >= @from) and (@to is null or Finished < @to)",
                new { from = from?.Date, to = to?.Date.AddDays(1) }, ref error, true);
            if (rows == null)
            {
                MessageBox.Show(error);
                return;
            }
            var folder = Setting("ResultsFolder");
            // CreateDirectory does nothing when the folder already exists. A result file with the
            // same name is overwritten.
            Directory.CreateDirectory(folder);
            foreach (DataRow r in rows.Rows)
                File.WriteAllText(Path.Combine(folder, $"{r["Id"]}-{r["Type"]}-{r["Provider"]}.txt"), r["Result"] as string ?? "");
            MessageBox.Show($"Downloaded results: {rows.Rows.Count}\r\nFolder: {folder}");
        }

        private static string Setting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        private static string Money(float amount)
        {
            // Rounds to cents and drops trailing zeros in the invariant culture, so 12.50 gives
            // 12.5 and 30.00 gives 30, and no comma separator is written.
            return Math.Round(amount, 2).ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>One segment: elements joined by "*", ended by "~".</summary>
        private static string Seg(params string[] elements)
        {
            // Null elements become empty but keep their position. For example, Seg("DMG", "D8", x,
            // null) gives DMG*D8*x*~.
            return string.Join("*", elements.Select(e => e ?? "")) + "~";
        }

        /// <summary>ISA/GS/ST around the body, closed by SE/GE/IEA; control is the interchange and group number.</summary>
        private static string Envelope(string group, string transaction, string version, long control, List<string> body)
        {
            var now = DateTime.Now;
            // ISA fields are fixed width: the ids are padded to 15 characters and the control
            // number to nine digits, so 1234 becomes 000001234, while GS and GE carry it unpadded.
            // The last ISA element, ":", is the component separator used by composites such as
            // HC:code:modifier.
            var segments = new List<string>
            {
                Seg("ISA", "00", new string(' ', 10), "00", new string(' ', 10), "ZZ", Setting("X12SenderId").PadRight(15), "ZZ", Setting("X12ReceiverId").PadRight(15),
                    now.ToString("yyMMdd"), now.ToString("HHmm"), "^", "00501", control.ToString("D9"), "0", "P", ":"),
                Seg("GS", group, Setting("X12SenderId"), Setting("X12ReceiverId"), now.ToString("yyyyMMdd"), now.ToString("HHmm"), control.ToString(), "X", version),
                Seg("ST", transaction, "0001", version)
            };
            segments.AddRange(body);
            // SE counts the segments from ST to SE inclusive, which is the body plus these two.
            segments.Add(Seg("SE", (body.Count + 2).ToString(), "0001"));
            segments.Add(Seg("GE", "1", control.ToString()));
            segments.Add(Seg("IEA", "1", control.ToString("D9")));
            return string.Join("\n", segments) + "\n";
        }

        private static string Write(string name, string text)
        {
            // Returns the full path, which Prepare270 shows and the builders return.
            var folder = Setting("X12Folder");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }
    }
}
