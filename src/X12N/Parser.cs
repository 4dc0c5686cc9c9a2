using System;
using System.Collections.Generic;
using System.Linq;
using DBMapper;

namespace X12N
{
    /// <summary>
    /// The older RA shape of an 835 file: one Transaction per ST*835 with one flat Claim per CLP.
    /// It reads the file with X12Parser835's parsing core.
    /// </summary>
    public class Parser
    {
        public class RemittanceList
        {
            /// <summary>Production date (DTM*405, else BPR16) of the first transaction that has one.</summary>
            public DTime Date { get; set; }
            public List<Transaction> Transactions { get; } = new List<Transaction>();
        }

        public class Transaction
        {
            public List<Claim> Claims { get; } = new List<Claim>();
        }

        public class Claim
        {
            public string Medicaid { get; set; }
            public string ProviderId { get; set; }
            /// <summary>DTM*232, else the first service date; default(DateTime) when the claim has neither.</summary>
            public DateTime StartDate { get; set; }
            /// <summary>DTM*233, else the last service date (DTM*151 of a period), else StartDate.</summary>
            public DateTime EndDate { get; set; }
            public decimal PaidAmount { get; set; }
            public string ICN { get; set; }
            public decimal BilledAmount { get; set; }
            public X12Parser835.Claim.Statuses? ClaimStatus { get; set; }
            /// <summary>MOA remark codes.</summary>
            public List<string> RemarkCodes { get; set; }
            /// <summary>Claim and line CAS adjustments as "group-reason-amount", e.g. "CO-45-12.50".</summary>
            public List<string> ClaimAdjustmentValues { get; set; }
            /// <summary>Line LQ segments as "qualifier-code", e.g. "HE-N130".</summary>
            public List<string> LQList { get; set; }
            /// <summary>Procedure code of the first service line.</summary>
            public string ProcedureCode { get; set; }
        }

        readonly X12Parser835 x12_;

        public RemittanceList RAList { get; private set; }

        public Parser(string text)
        {
            x12_ = new X12Parser835(text);
        }

        /// <summary>False when the file holds no 835 transaction.</summary>
        public bool Parse()
        {
            RAList = new RemittanceList();
            foreach (var t in x12_.Transactions.Where(t => t.Type == "835"))
            {
                var tran = new Transaction();
                tran.Claims.AddRange(x12_.ReadTransaction(t, out var total, out var date).Select(ToClaim));
                RAList.Transactions.Add(tran);
                if (RAList.Date == null && date != null)
                    RAList.Date = new DTime(date.Value);
            }
            return RAList.Transactions.Any();
        }

        static Claim ToClaim(X12Parser835.Claim c)
        {
            var lines = c.Payments ?? new List<X12Parser835.Payment>();
            var dates = lines.Where(p => p.Date != null).Select(p => p.Date.Value).ToList();
            var start = c.StartDate ?? (dates.Any() ? dates.Min() : default(DateTime));
            return new Claim
            {
                Medicaid = c.Medicaid,
                ProviderId = c.Provider,
                StartDate = start,
                EndDate = c.EndDate ?? (dates.Any() ? lines.Where(p => p.Date != null).Max(p => p.EndDate ?? p.Date.Value) : start),
                PaidAmount = c.Paid ?? 0,
                ICN = c.TrackNumber,
                BilledAmount = c.Billed ?? 0,
                ClaimStatus = c.Status,
                RemarkCodes = string.IsNullOrEmpty(c.MOA) ? new List<string>() : c.MOA.Split(',').ToList(),
                ClaimAdjustmentValues = c.CAS.Concat(lines.SelectMany(p => p.CAS))
                    .Select(a => a.Group + "-" + a.Reason + "-" + (a.Amount?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "")).ToList(),
                LQList = lines.SelectMany(p => p.LQ).ToList(),
                ProcedureCode = lines.Select(p => p.ProcedureCode).FirstOrDefault()
            };
        }
    }
}
