/*
 * Each 835 transaction's segments are read in order with two pieces of context: the current claim,
 * opened by CLP, and the current service line, opened by SVC. These decide whether a following
 * NM1, REF, DTM, CAS or LQ belongs to the line, the claim or the transaction header. PLB and SE
 * clear both, so nothing after the claims attaches to the last one. Parse resets the results, sums
 * BPR02 over the transactions and keeps the first production date found. ReadTransaction does the
 * work for one transaction and, at its end, gives undated lines the claim's start date.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace X12N
{
    /// <summary>
    /// The 835 (health care claim payment/advice, 005010X221A1) transactions of an interchange:
    /// the total paid, the production date and one Claim per CLP loop with its SVC payments.
    /// </summary>
    public class X12Parser835 : X12Parser
    {
        public class Claim
        {
            /// <summary>CLP02 claim status codes.</summary>
            public enum Statuses
            {
                Processed = 1,
                ProcessedAsSecondary = 2,
                ProcessedAsTertiary = 3,
                Denied = 4,
                ProcessedAsPrimaryForwarded = 19,
                ProcessedAsSecondaryForwarded = 20,
                ProcessedAsTertiaryForwarded = 21,
                Reversal = 22,
                NotOurClaimForwarded = 23,
                PredeterminationPricingOnly = 25
            }

            public Statuses? Status { get; set; }           // CLP02
            public decimal? Billed { get; set; }            // CLP03
            public decimal? Paid { get; set; }              // CLP04
            public string ControlNumber { get; set; }       // CLP01, patient control number
            public string TrackNumber { get; set; }         // CLP07, payer claim control number (ICN)
            public string Medicaid { get; set; }            // NM1*QC NM109 (NM1*IL when no QC)
            public string Provider { get; set; }            // NM1*82 NM109, else the payee N1*PE N104
            public string MOA { get; set; }                 // MOA03-MOA07 remark codes, joined by ","
            public string Adjusted { get; set; }            // REF*F8, ICN of the claim this one adjusts
            /// <summary>One per SVC; null when the claim has no service lines.</summary>
            public List<Payment> Payments { get; set; }

            internal DateTime? StartDate;                   // DTM*232
            internal DateTime? EndDate;                     // DTM*233
            internal readonly List<Cas> CAS = new List<Cas>();
        }

        public class Payment
        {
            public decimal? Charged { get; set; }                   // SVC02
            public decimal? Paid { get; set; }                      // SVC03
            public string ProcedureCode { get; set; }               // SVC01-2
            public string ProcedureModifier { get; set; }           // SVC01-3
            public decimal Units { get; set; }                      // SVC05, 1 when not sent
            public string OriginalProcedureCode { get; set; }       // SVC06-2
            public string OriginalProcedureModifier { get; set; }   // SVC06-3
            public decimal OriginalUnits { get; set; }              // SVC07, 0 when not sent
            public DateTime? Date { get; set; }                     // DTM*472 or *150, else the claim's DTM*232
            public string LineControl { get; set; }                 // REF*6R
            public List<Cas> CAS { get; } = new List<Cas>();
            public List<string> RemarkCodes { get; } = new List<string>();   // LQ*HE LQ02

            internal readonly List<string> LQ = new List<string>();        // every LQ as "LQ01-LQ02"
            internal DateTime? EndDate;                                     // DTM*151
        }

        /// <summary>One adjustment of a CAS segment (a segment holds up to six).</summary>
        public class Cas
        {
            public string Reason { get; set; }
            internal string Group;
            internal decimal? Amount;
        }

        /// <summary>
        /// Stays null, not zero, when no transaction has a BPR02 that parses.
        /// </summary>
        public decimal? TotalAmount { get; private set; }      // BPR02, summed over the transactions
        public DateTime? ProductionDate { get; private set; }  // DTM*405, else BPR16
        public List<Claim> Claims { get; } = new List<Claim>();

        public X12Parser835(string text) : base(text)
        {
        }

        public void Parse()
        {
            // Resetting first makes Parse repeatable; without it a second call would double the
            // claims and the total.
            Claims.Clear();
            TotalAmount = null;
            ProductionDate = null;
            foreach (var t in Transactions.Where(t => t.Type == "835"))
            {
                Claims.AddRange(ReadTransaction(t, out var total, out var date));
                // Only parsed totals are added: BPR02 values 100.00 and 50.25 give 150.25, and a
                // transaction whose BPR02 does not parse adds nothing.
                if (total != null)
                    TotalAmount = (TotalAmount ?? 0) + total;
                // The first transaction that yields a date wins; later ones are ignored.
                ProductionDate = ProductionDate ?? date;
            }
        }

        /// <summary>
        /// The parsing core shared with Parser: the claims of one 835 transaction, its BPR02
        /// total and its production date.
        /// </summary>
        internal List<Claim> ReadTransaction(Transaction t, out decimal? total, out DateTime? date)
        {
            var claims = new List<Claim>();
            total = null;
            // Production is only taken from a DTM*405 that comes before the first CLP, while issue
            // comes from BPR16; the returned date prefers production.
            DateTime? production = null, issue = null;
            // The payee from N1*PE becomes each later claim's default Provider, and a claim's
            // NM1*82 replaces it.
            string payee = null;
            Claim claim = null;
            Payment line = null;
            foreach (var s in t.Segments)
            {
                switch (s[0])
                {
                    case "BPR":
                        // A later BPR in the same transaction overwrites both values.
                        total = Amount(El(s, 2));
                        issue = Date(El(s, 16));
                        break;
                    case "N1":
                        if (El(s, 1) == "PE")
                            payee = El(s, 4);
                        break;
                    case "CLP":
                        int code;
                        // CLP02 is cast straight to Statuses, so an unlisted number such as 5
                        // becomes an unnamed enum value rather than null; only a non-numeric or
                        // missing CLP02 gives null.
                        claim = new Claim
                        {
                            ControlNumber = El(s, 1),
                            Status = int.TryParse(El(s, 2), out code) ? (Claim.Statuses)code : (Claim.Statuses?)null,
                            Billed = Amount(El(s, 3)),
                            Paid = Amount(El(s, 4)),
                            TrackNumber = El(s, 7),
                            Provider = payee
                        };
                        claims.Add(claim);
                        // Clearing the line makes segments between CLP and the first SVC attach to
                        // the claim.
                        line = null;
                        break;
                    case "NM1":
                        if (claim == null)
                            break;
                        // && binds tighter than ||, so QC always overwrites while IL only fills an
                        // empty Medicaid. With IL then QC, or QC then IL, the result is the QC ID
                        // either way.
                        if (El(s, 1) == "QC" || El(s, 1) == "IL" && claim.Medicaid == null)
                            claim.Medicaid = El(s, 9);
                        else if (El(s, 1) == "82")
                            claim.Provider = El(s, 9);
                        break;
                    case "MOA":
                        // Skip(3).Take(5) keeps MOA03 to MOA07 and drops empty ones:
                        // "MOA***MA01**MA18" gives "MA01,MA18".
                        if (claim != null)
                            claim.MOA = string.Join(",", s.Skip(3).Take(5).Where(c => c.Length > 0));
                        break;
                    case "REF":
                        // REF*F8 counts only before the claim's first SVC; once a line is open,
                        // any REF other than 6R is dropped.
                        if (line != null && El(s, 1) == "6R")
                            line.LineControl = El(s, 2);
                        else if (line == null && claim != null && El(s, 1) == "F8")
                            claim.Adjusted = El(s, 2);
                        break;
                    case "DTM":
                        // Parsed once for every branch; for an RD8 range, Date takes the start.
                        var d = Date(El(s, 2));
                        // DTM 472 and 150 keep the first date on the line, while 151 is
                        // overwritten by each later one.
                        if (line != null && (El(s, 1) == "472" || El(s, 1) == "150"))
                            line.Date = line.Date ?? d;
                        else if (line != null && El(s, 1) == "151")
                            line.EndDate = d;
                        else if (claim != null && El(s, 1) == "232")
                            claim.StartDate = d;
                        else if (claim != null && El(s, 1) == "233")
                            claim.EndDate = d;
                        else if (claim == null && El(s, 1) == "405")
                            production = d;
                        break;
                    case "SVC":
                        if (claim == null)
                            break;
                        // Component 1 of SVC01 is the qualifier, so with ':' as ISA16
                        // "HC:99213:25" gives code 99213 and modifier 25. Payments is created on
                        // the first SVC only, so a claim without service lines keeps it null.
                        line = new Payment
                        {
                            ProcedureCode = Comp(El(s, 1), 2),
                            ProcedureModifier = Comp(El(s, 1), 3),
                            Charged = Amount(El(s, 2)),
                            Paid = Amount(El(s, 3)),
                            Units = Amount(El(s, 5)) ?? 1,
                            OriginalProcedureCode = Comp(El(s, 6), 2),
                            OriginalProcedureModifier = Comp(El(s, 6), 3),
                            OriginalUnits = Amount(El(s, 7)) ?? 0
                        };
                        (claim.Payments = claim.Payments ?? new List<Payment>()).Add(line);
                        break;
                    case "CAS":
                        // A CAS before any SVC goes to the claim; a CAS outside any claim has a
                        // null target and is dropped.
                        var target = line != null ? line.CAS : claim?.CAS;
                        // Adjustments come in triplets of reason, amount and quantity, and the
                        // quantity is not read. "CAS*CO*45*20.00**253*1.50" gives CO/45/20.00 and
                        // CO/253/1.50, and the loop stops at the first missing reason.
                        for (var k = 2; target != null && El(s, k) != null; k += 3)
                            target.Add(new Cas { Group = El(s, 1), Reason = El(s, k), Amount = Amount(El(s, k + 1)) });
                        break;
                    case "LQ":
                        if (line == null)
                            break;
                        // A missing element joins as empty text, so "LQ*HE" is stored as "HE-".
                        line.LQ.Add(El(s, 1) + "-" + El(s, 2));
                        if (El(s, 1) == "HE")
                            line.RemarkCodes.Add(El(s, 2));
                        break;
                    // PLB starts the provider-level adjustments after the claims, so no later
                    // segment may attach to the last claim.
                    case "PLB":
                    case "SE":
                        claim = null;
                        line = null;
                        break;
                }
            }
            // A line without its own service date is dated by the claim's statement period.
            foreach (var c in claims.Where(c => c.Payments != null))
                foreach (var p in c.Payments)
                    p.Date = p.Date ?? c.StartDate;
            // The DTM*405 production date is preferred over the BPR16 issue date.
            date = production ?? issue;
            return claims;
        }
    }
}
