/*
 * Builds X12 270 and 837P files through Engine from in-memory lines and checks them two ways. The
 * project's parsers read them, and the raw text is also split on ~ and * into segments. The last
 * test writes a 271 file to a fresh folder, posts that folder to the API's import route and checks
 * the eligibility row stored for a fresh member id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CMN;
using DBMapper;
using TELBELIA.API;
using TELBELIA.DomainModel.Billing;
using TELBELIA.EligibilityHelper;
using X12N;
using Xunit;

namespace Claims.Tests
{
    public class X12Tests
    {
        private static readonly DateTime D1 = new DateTime(2024, 3, 4), D2 = new DateTime(2024, 3, 5);

        /// <summary>
        /// X12 separators: ~ ends a segment and * splits elements, so s[0] is the segment id and
        /// s[n] is element n. Trimming drops line breaks, and the empty tail after the last ~ is
        /// removed.
        /// </summary>
        private static List<string[]> Segments(string path)
        {
            return File.ReadAllText(path).Split('~').Select(s => s.Trim()).Where(s => s != "").Select(s => s.Split('*')).ToList();
        }

        /// <summary>
        /// LastPaidICN is 9000000000000 plus id, so id 7 gives 9000000000007. The trailing space in
        /// LastName must be trimmed in output, since the parser is expected to give "DOE".
        /// </summary>
        private static ServiceLine Line(int id, string medicaid, DateTime date, string cpt, int units, float rate, string mod)
        {
            return new ServiceLine
            {
                Id = id, Provider = "P100", Medicaid = medicaid, ServiceDate = date, CPT = cpt, Units = units, Place = "12", ICD = "F84.0,F90.1", FirstICD = "F84.0",
                CalculatedRate = new PayRate { AmountPerUnit = rate, Modifier = mod }, LockInREF = "REF77", LastPaidICN = 9000000000000 + (ulong)id,
                Eligibility = new Eligibility { Member = medicaid, LastName = "DOE ", FirstName = "JANE", DOB = new DateTime(1980, 1, 2), Sex = "F" }
            };
        }

        [Fact]
        public void Create270_OneSubscriberPerDistinctMedicaidAndDate()
        {
            // Four pairs with one exact duplicate, so three subscribers are expected, in
            // first-seen order.
            var list = new List<KeyValuePair<string, DateTime>>
            {
                new KeyValuePair<string, DateTime>("AB12345678CD", D1),
                new KeyValuePair<string, DateTime>("AB12345678CD", D1),
                new KeyValuePair<string, DateTime>("AB12345678CD", D2),
                new KeyValuePair<string, DateTime>("ZZ12345678CD", D1)
            };

            var path = Engine.Create270File(list);

            Assert.Equal(new[] { "270" }, new X12Parser(File.ReadAllText(path)).Transactions.Select(t => t.Type));
            var segs = Segments(path);
            // Element 9 of NM1*IL carries the subscriber id.
            Assert.Equal(new[] { "AB12345678CD", "AB12345678CD", "ZZ12345678CD" }, segs.Where(s => s[0] == "NM1" && s[1] == "IL").Select(s => s[9]));
            Assert.Equal(new[] { "20240304", "20240305", "20240304" }, segs.Where(s => s[0] == "DTP").Select(s => s[3]));
            // SE01 counts the segments from ST to SE; only the four envelope segments ISA, GS, GE
            // and IEA fall outside.
            Assert.Equal(segs.Count - 4, int.Parse(segs.Single(s => s[0] == "SE")[1]));
        }

        [Fact]
        public void Prepare837p_OneClaimPerMedicaidAndDate_WithTheLinesValues()
        {
            var lines = new[] { Line(1, "AB12345678CD", D1, "H2014", 4, 10, "HN"), Line(2, "AB12345678CD", D1, "H2015", 2, 5.5f, null), Line(3, "ZZ12345678CD", D2, "H2014", 1, 10, "HN") };

            // 501 is the package number; each claim id is that number, a hyphen and the id of its
            // first line.
            var path = Engine.Prepare837p(lines, 501, ClaimType.CMS_1500, force: false, delayBilling: false);

            var parser = new X12Parser837(File.ReadAllText(path));
            parser.Parse();
            Assert.Equal(new[] { "501-1/AB12345678CD/DOE", "501-3/ZZ12345678CD/DOE" }, parser.Clients.Select(c => $"{c.ClaimId}/{c.ID}/{c.LastName}"));
            Assert.Equal(new[] { "H2014 40 4 03/04/2024", "H2015 11 2 03/04/2024" },
                parser.Clients[0].LXRecords.Select(x => $"{x.CPT} {x.Amount} {x.Units} {x.Date:MM/dd/yyyy}"));
            Assert.Equal("REF77", parser.Clients[0].LXRecords[0].RefId);

            var segs = Segments(path);
            Assert.Equal(new[] { "51", "10" }, segs.Where(s => s[0] == "CLM").Select(s => s[2]));
            // CLM05 joins place 12, B and frequency 1 for an original claim.
            Assert.All(segs.Where(s => s[0] == "CLM"), s => Assert.Equal("12:B:1", s[5]));
            // Original claims carry no F8 reference to an earlier ICN.
            Assert.DoesNotContain(segs, s => s[0] == "REF" && s[1] == "F8");
            // Procedure composite with modifier, amount 40, unit code, 4 units, and diagnosis
            // pointers 1 and 2 for both ICDs.
            Assert.Contains(segs, s => string.Join("*", s) == "SV1*HC:H2014:HN*40*UN*4***1:2");
            // ICD codes lose their dot; the first is marked ABK and the rest ABF.
            Assert.Contains(segs, s => string.Join("*", s) == "HI*ABK:F840*ABF:F901");
        }

        [Fact]
        public void Prepare837p_AdjustAndVoid_CarryFrequencyAndOriginalICN()
        {
            var lines = new[] { Line(7, "AB12345678CD", D1, "H2014", 4, 10, "HN") };

            // Adjustments must carry frequency 7 and voids frequency 8.
            foreach (var c in new[] { new { Type = ClaimType.A8, Code = "7" }, new { Type = ClaimType.VOID, Code = "8" } })
            {
                var path = Engine.Prepare837p(lines, 502, c.Type, force: false, delayBilling: false);
                var parser = new X12Parser837(File.ReadAllText(path));
                parser.Parse();

                var claim = parser.Clients.Single();
                Assert.Equal("F8 9000000000007", claim.LXRecords[0].RefType + " " + claim.LXRecords[0].RefId);
                Assert.Equal("12:B:" + c.Code, Segments(path).Single(s => s[0] == "CLM")[5]);
            }
        }

        private class Reply
        {
            /// <summary>
            /// Lower case so it matches the field name in the JSON reply.
            /// </summary>
            public string message { get; set; }
        }

        [Fact]
        public void Import271Replacement_StoresEligibility_AndCountsIt()
        {
            TestDb.Load();
            // Digits of the ticks from position seven on give a member id that no earlier run
            // stored.
            var medicaid = "E" + DateTime.Now.Ticks.ToString().Substring(7);
            // A folder holding only this file, so the import must report exactly one file.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            // One 271 with a single subscriber whose MI id is the fresh Medicaid; its DTP*307 date
            // is the Date expected in the stored row.
            File.WriteAllText(Path.Combine(folder, "a.271"), "ISA*00*          *00*          *ZZ*MEDICAID       *ZZ*TPID000000     *240105*1200*^*00501*000000001*0*P*:~" +
                "GS*HB*MEDICAID*TPID000000*20240105*1200*1*X*005010X279A1~ST*271*0001*005010X279A1~BHT*0022*11*1*20240105*1200~HL*1**20*1~NM1*PR*2*MEDICAID*****PI*M~" +
                $"HL*2*1*21*1~NM1*1P*2*OFFICE*****SV*T~HL*3*2*22*0~NM1*IL*1*DOE*JANE****MI*{medicaid}~DMG*D8*19800102*F~DTP*291*D8*20240105~EB*1**30*MC~DTP*307*D8*20240101~" +
                "SE*13*0001~GE*1*1~IEA*1*000000001~");

            // Only the folder path is sent, so the service must read the same file system as the
            // test.
            var reply = KDCAPIClient.Post<Reply>(new { folder }, "x12/import271");

            Assert.Equal("Imported 1 eligibility records from 1 files.", reply.message);
            using (var conn = Adapt.Open)
                Assert.Equal("2024-01-01 True JANE", Mapper.Select<Eligibility>(conn, null, "select * from kdcbilling.eligibility where member = @medicaid", new { medicaid })
                    .Select(e => $"{e.Date:yyyy-MM-dd} {e.IsEligibile} {e.FirstName}").Single());
        }
    }
}
