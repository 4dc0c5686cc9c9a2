/*
 * Checks the X12N parsers against three fixed interchanges that share one ISA header: an 835
 * remittance, a 271 eligibility response and an 837 professional claim. Each test builds a parser
 * from raw text and compares selected fields with expected values. Transactions can be read
 * straight after construction, but Claims and Clients are read only after Parse. The 835 text is
 * read twice: by X12Parser835 as claims with nested service payments, and by Parser as flat claim
 * rows. One test rewrites the 835 with other separators to show that they are taken from the ISA.
 */
using System;
using System.Linq;
using X12N;
using Xunit;

namespace X12N.Tests
{
    /// <summary>
    /// Holds no state beyond the constant interchanges, so each test can run on its own in any
    /// order.
    /// </summary>
    public class X12Tests
    {
        /// <summary>
        /// ISA is fixed width: the character after "ISA" sets the element separator, ISA16 sets the
        /// component separator, and the character after it ends the segment. The rewrite at the
        /// first test changes all three here too.
        /// </summary>
        const string Isa = "ISA*00*          *00*          *ZZ*SENDER         *ZZ*RECEIVER       *240315*1200*^*00501*000000001*0*P*:~";

        // No BPR02 total. A: paid, two lines; B: denied, no service lines; C: adjusts an older ICN.
        const string Era = Isa + "GS*HP*S*R*20240315*1200*1*X*005010X221A1~ST*835*0001~" +
            "BPR*I**C*ACH*CCP*01*9*DA*1*1512345678**01*9*DA*2*20240318~TRN*1*12345*1512345678~DTM*405*20240315~" +
            "N1*PR*MEDICAID~N1*PE*HOME CARE*XX*1234567890~LX*1~" +
            "CLP*A123_F840*1*200*150**MC*2024075000001~NM1*QC*1*DOE*JANE****MI*AB12345C~NM1*82*1*SMITH*ANN****XX*1111111111~" +
            "MOA***MA01*N130~DTM*232*20240301~DTM*233*20240302~" +
            "SVC*HC:T1019:U1*100*80**8~DTM*472*20240301~CAS*CO*45*20~REF*6R*L1~LQ*HE*N130~" +
            "SVC*HC:T1019:U1*100*70**8*HC:T1020*9~CAS*CO*45*25*1*253*5~" +
            "CLP*B456*4*50*0**MC*2024075000002~NM1*QC*1*ROE*RICK****MI*CD67890E~CAS*CO*29*50~" +
            "CLP*C789*1*100*90**MC*2024075000003~NM1*QC*1*DOE*JANE****MI*AB12345C~REF*F8*2024060000009~DTM*232*20240305~" +
            "SVC*HC:T1019*100*90~SE*30*0001~GE*1*1~IEA*1*000000001~";

        /// <summary>
        /// Has two subscriber HLs (level 22) under one provider HL. The first has two MC benefits,
        /// a third EB without a date, and an LS/LE 2120 contact whose NM1 and N3 must not overwrite
        /// the subscriber. The second has no DTP*291 and only an inactive benefit.
        /// </summary>
        const string Eligibility = Isa + "GS*HB*S*R*20240310*1200*1*X*005010X279A1~ST*271*0001*005010X279A1~" +
            "BHT*0022*11*REF1*20240310*1200~HL*1**20*1~NM1*PR*2*MEDICAID*****PI*NYMED~HL*2*1*21*1~NM1*1P*2*HOME CARE*****XX*1234567890~" +
            "HL*3*2*22*0~TRN*2*T1*9999999999~NM1*IL*1*DOE*JANE*  MARIE***MI*AB12345C~N3*1 MAIN ST*APT 2~N4*ALBANY*NY*12207**CY*001~" +
            "DMG*D8*19800102*F~DTP*291*D8*20240301~EB*1**30*MC*MEDICAID FULL~DTP*307*RD8*20240101-20241231~" +
            "EB*6**30*MC*MEDICAID FAMILY~DTP*307*D8*20231231~EB*1**30*HM~LS*2120~NM1*P3*1*CARE*PLAN****XX*222~N3*9 OTHER RD~LE*2120~" +
            "HL*4*2*22*0~NM1*IL*1*ROE*RICK****MI*CD67890E~DMG*D8*19900505*M~EB*6**30*MC~DTP*307*D8*20240201~SE*30*0001~GE*1*1~IEA*1*000000001~";

        /// <summary>
        /// Holds two CLM claims, each under its own subscriber HL. The first has claim-level REF
        /// and rendering NM1*82 and two service lines, the second of which carries its own REF and
        /// NM1*82. The second claim has neither.
        /// </summary>
        const string Claims = Isa + "GS*HC*S*R*20240310*1200*1*X*005010X222A1~ST*837*0001*005010X222A1~" +
            "BHT*0019*00*1*20240310*1200*CH~NM1*41*2*HOME CARE*****46*123~HL*1**20*1~NM1*85*2*HOME CARE*****XX*1234567890~" +
            "HL*2*1*22*0~SBR*P*18*******MC~NM1*IL*1*DOE*JANE****MI*AB12345C~NM1*PR*2*MEDICAID*****PI*NYMED~" +
            "CLM*A123_F840*200***12:B:1*Y*A*Y*Y~REF*G1*PA1234~HI*ABK:F840~NM1*82*1*SMITH*ANN****XX*1111111111~" +
            "LX*1~SV1*HC:T1019:U1*100*UN*8***1~DTP*472*D8*20240301~" +
            "LX*2~SV1*HC:T1019:U1*100*UN*8***1~DTP*472*RD8*20240302-20240303~REF*6R*L2~NM1*82*1*JONES*BOB****XX*3333333333~" +
            "HL*3*1*22*0~SBR*P*18*******MC~NM1*IL*1*ROE*RICK****MI*CD67890E~CLM*B456*50***12:B:1*Y*A*Y*Y~" +
            "LX*1~SV1*HC:S5125*50*UN*4***1~DTP*472*D8*20240305~SE*25*0001~GE*1*1~IEA*1*000000001~";

        [Fact]
        public void EnvelopeTakesSeparatorsFromIsaAndTypesEachTransaction()
        {
            // '|' elements, '>' components, "!" plus a line break ends a segment.
            var mixed = Era.Replace("SE*30*0001~GE*1*1~IEA*1*000000001~", "SE*30*0001~ST*271*0002~SE*2*0002~GE*1*1~IEA*1*000000001~")
                .Replace('*', '|').Replace(':', '>').Replace("~", "!\r\n");
            var p = new X12Parser835(mixed);
            Assert.Equal(new[] { "835", "271" }, p.Transactions.Select(t => t.Type));
            // TrueForAll is how callers can tell that an interchange holds other transaction
            // types; the unmodified Era passes the same check on the base X12Parser.
            Assert.False(p.Transactions.TrueForAll(t => t.Type == "835"));
            Assert.True(new X12Parser(Era).Transactions.TrueForAll(t => t.Type == "835"));
            p.Parse();
            Assert.Equal(3, p.Claims.Count);
            // The modifier still splits out of "HC>T1019>U1", which only works if '>' is read from
            // ISA16.
            Assert.Equal("U1", p.Claims[0].Payments[0].ProcedureModifier);
            Assert.Equal("AB12345C", p.Claims[0].Medicaid);
        }

        [Fact]
        public void Remittance835()
        {
            var p = new X12Parser835(Era);
            p.Parse();
            Assert.Null(p.TotalAmount);
            Assert.Equal(new DateTime(2024, 3, 15), p.ProductionDate);
            var st = X12Parser835.Claim.Statuses.Processed;
            // Claims A and C have status 1 with paid 150 and 90. Claim B has status 4 and paid 0,
            // so the count is 2. Billed is 200 + 50 + 100 = 350.
            Assert.Equal(2, p.Claims.Count(c => c.Status.Value == st && c.Paid.Value > 0));
            Assert.Equal(350m, p.Claims.Sum(c => c.Billed.Value));

            var a = p.Claims[0];
            // MOA joins the MOA03 and MOA04 remark codes with a comma. Adjusted stays null without
            // REF*F8.
            Assert.Equal(new object[] { "A123_F840", "2024075000001", "AB12345C", "1111111111", "MA01,N130", null },
                new object[] { a.ControlNumber, a.TrackNumber, a.Medicaid, a.Provider, a.MOA, a.Adjusted });
            var l1 = a.Payments[0];
            // With no SVC06 and SVC07, OriginalProcedureCode is null and OriginalUnits is 0.
            // LineControl comes from REF*6R and RemarkCodes from LQ*HE.
            Assert.Equal(new object[] { "T1019", "U1", 100m, 80m, 8m, null, 0m, new DateTime(2024, 3, 1), "L1", "45", "N130" },
                new object[] { l1.ProcedureCode, l1.ProcedureModifier, l1.Charged, l1.Paid, l1.Units, l1.OriginalProcedureCode, l1.OriginalUnits,
                    l1.Date, l1.LineControl, string.Join(",", l1.CAS.Select(s => s.Reason)), string.Join(",", l1.RemarkCodes) });
            var l2 = a.Payments[1];
            // No DTM of its own: the line takes the claim's statement start.
            Assert.Equal(new object[] { "T1020", 9m, new DateTime(2024, 3, 1), "45,253" },
                new object[] { l2.OriginalProcedureCode, l2.OriginalUnits, l2.Date, string.Join(",", l2.CAS.Select(s => s.Reason)) });

            var denied = p.Claims[1];
            Assert.Equal(X12Parser835.Claim.Statuses.Denied, denied.Status);
            Assert.Null(denied.Payments);
            // Claim B has no SVC, so Payments is null rather than empty.
            Assert.Equal("1234567890", denied.Provider);   // payee, no NM1*82

            var adj = p.Claims[2];
            Assert.Equal("2024060000009", adj.Adjusted);
            // SVC05 is absent, so units default to 1. The line date falls back to this claim's own
            // DTM*232.
            Assert.Equal(new object[] { 1m, null, new DateTime(2024, 3, 5) },
                new object[] { adj.Payments[0].Units, adj.Payments[0].ProcedureModifier, adj.Payments[0].Date });
        }

        [Fact]
        public void RaParserReadsTheSame835AsFlatClaims()
        {
            var p = new Parser(Era);
            // Parse returns true for an 835; the same call on the 271 at the end of this test
            // returns false.
            Assert.True(p.Parse());
            Assert.Equal(new DateTime(2024, 3, 15), p.RAList.Date.Date);
            var claims = p.RAList.Transactions.Single().Claims;
            Assert.Equal(3, claims.Count);
            var a = claims[0];
            // The flat row takes its dates from DTM*232 and DTM*233 and its procedure code from
            // the first service line.
            Assert.Equal(new object[] { "AB12345C", "1111111111", new DateTime(2024, 3, 1), new DateTime(2024, 3, 2), 150m, "2024075000001", 200m, "Processed", "T1019" },
                new object[] { a.Medicaid, a.ProviderId, a.StartDate, a.EndDate, a.PaidAmount, a.ICN, a.BilledAmount, a.ClaimStatus.ToString(), a.ProcedureCode });
            Assert.Equal("MA01,N130", string.Join(",", a.RemarkCodes));
            // CAS entries from every line are flattened into group-reason-amount strings, in line
            // order.
            Assert.Equal("CO-45-20; CO-45-25; CO-253-5", string.Join("; ", a.ClaimAdjustmentValues));
            Assert.Equal("HE-N130", string.Join("; ", a.LQList));
            // The denied claim keeps its claim-level CAS, has no procedure code, and falls back to
            // the payee NPI.
            Assert.Equal(new object[] { "Denied", "CO-29-50", null, "1234567890" },
                new object[] { claims[1].ClaimStatus.ToString(), string.Join("; ", claims[1].ClaimAdjustmentValues), claims[1].ProcedureCode, claims[1].ProviderId });
            Assert.Equal(new DateTime(2024, 3, 5), claims[2].EndDate);
            // Without DTM*233 a line's service period ends the claim at its DTM*151.
            var period = new Parser(Era.Replace("DTM*232*20240305~SVC*HC:T1019*100*90~", "SVC*HC:T1019*100*90~DTM*150*20240305~DTM*151*20240309~"));
            period.Parse();
            Assert.Equal(new DateTime(2024, 3, 9), period.RAList.Transactions.Single().Claims[2].EndDate);

            Assert.False(new Parser(Eligibility).Parse());
        }

        [Fact]
        public void Eligibility271()
        {
            var p = new X12Parser271(Eligibility);
            p.Parse();
            Assert.Equal(2, p.Clients.Count);
            var c = p.Clients[0];
            // The benefit contact's NM1/N3 (loop 2120) leave the subscriber alone.
            Assert.Equal(new object[] { "AB12345C", "DOE", "JANE", "  MARIE", "1 MAIN ST APT 2", "ALBANY", "NY", "12207", "001", new DateTime(1980, 1, 2), "F", new DateTime(2024, 3, 1) },
                new object[] { c.Medicaid, c.LastName, c.FirstName, c.MiddleName, c.Address, c.City, c.State, c.Zip, c.CountyCode, c.Birthday, c.Sex, c.Date });
            // Only EBs with an EB05 text contribute, so the third EB adds nothing.
            Assert.Equal("MEDICAID FULL,MEDICAID FAMILY", c.Codes);
            var active = c.EBRecords.FirstOrDefault(s => s.IsActive && s.InsuranceTypeCode == "MC");
            var inactive = c.EBRecords.FirstOrDefault(s => s.IsInactive && s.InsuranceTypeCode == "MC");
            // EB01 1 counts as active and 6 as inactive. An RD8 range yields its first date.
            Assert.Equal(new DateTime(2024, 1, 1), active.StartDate);
            Assert.Equal(new DateTime(2023, 12, 31), inactive.StartDate);
            Assert.Equal(new[] { true, false, true }, c.EBRecords.Select(e => e.IsActive));
            // An EB without a following DTP*307 has a null StartDate.
            Assert.Null(c.EBRecords[2].StartDate);

            var r = p.Clients[1];
            Assert.Equal(new DateTime(2024, 3, 10), r.Date);   // no subscriber DTP: the BHT04 date
            Assert.Null(r.EBRecords.FirstOrDefault(s => s.IsActive && s.InsuranceTypeCode == "MC"));
            Assert.Equal(new DateTime(2024, 2, 1), r.EBRecords.Single(s => s.IsInactive).StartDate);
        }

        [Fact]
        public void Claims837P()
        {
            var p = new X12Parser837(Claims);
            p.Parse();
            // One client per CLM, keyed by CLM01.
            Assert.Equal(new[] { "A123_F840", "B456" }, p.Clients.Select(c => c.ClaimId));
            var c0 = p.Clients[0];
            Assert.Equal(new[] { "DOE", "JANE", "MI", "AB12345C" }, new[] { c0.LastName, c0.FirstName, c0.IDType, c0.ID });
            var l = c0.LXRecords;
            Assert.Equal(2, l.Count);
            // Line 1 takes the claim's REF and rendering provider, line 2 has its own.
            Assert.Equal(new object[] { 100m, 8m, new DateTime(2024, 3, 1), "T1019", "G1", "PA1234", "SMITH", "ANN", "XX", "1111111111" },
                new object[] { l[0].Amount, l[0].Units, l[0].Date, l[0].CPT, l[0].RefType, l[0].RefId, l[0].LastName, l[0].FirstName, l[0].IDType, l[0].ID });
            // From the RD8 range the line takes its start date.
            Assert.Equal(new object[] { new DateTime(2024, 3, 2), "6R", "L2", "JONES", "3333333333" },
                new object[] { l[1].Date, l[1].RefType, l[1].RefId, l[1].LastName, l[1].ID });
            var l2 = p.Clients[1].LXRecords.Single();
            // With no rendering NM1*82 at any level, the line falls back to the NM1*85 billing
            // provider. That provider is an organization, so FirstName is null.
            Assert.Equal(new object[] { "ROE", "S5125", 50m, 4m, null, "HOME CARE", null, "1234567890" },
                new object[] { p.Clients[1].LastName, l2.CPT, l2.Amount, l2.Units, l2.RefType, l2.LastName, l2.FirstName, l2.ID });
        }
    }
}
