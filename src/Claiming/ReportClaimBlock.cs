// Clipboard text of a claim report: blocks separated by blank lines. Every other line is one
// claim, seven tab-separated fields in this order:
//   ICN  Medicaid  Provider  ServiceDate (MM/dd/yyyy)  Billed  Paid  Status
// for example "2215012345678\tAB1234567890\tP100\t01/15/2024\t120.00\t95.50\tPAID".
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using TELBELIA.DomainModel.Billing;

namespace Claiming
{
    public class ReportClaimBlock
    {
        public List<ReportClaim> Claims { get; } = new List<ReportClaim>();

        public static List<ReportClaimBlock> Parse(string text)
        {
            var blocks = new List<ReportClaimBlock>();
            ReportClaimBlock block = null;
            foreach (var line in text.Replace("\r", "").Split('\n'))
            {
                if (line.Trim().Length == 0)
                {
                    block = null;
                    continue;
                }
                if (block == null)
                    blocks.Add(block = new ReportClaimBlock());
                var f = line.Split('\t').Select(s => s.Trim()).ToArray();
                block.Claims.Add(new ReportClaim
                {
                    ICN = f[0],
                    Medicaid = f[1],
                    Provider = f[2],
                    ServiceDate = DateTime.ParseExact(f[3], "MM/dd/yyyy", CultureInfo.InvariantCulture),
                    Billed = decimal.Parse(f[4], CultureInfo.InvariantCulture),
                    Paid = decimal.Parse(f[5], CultureInfo.InvariantCulture),
                    Status = f[6]
                });
            }
            return blocks;
        }

        /// <summary>
        /// Writes every claim of the block into ReportClaim.DBTable, updating the row of an ICN
        /// already there; stops at the first failure and returns false with its message.
        /// </summary>
        public bool DBInsertUpdate(IDbConnection conn, IDbTransaction tr, ref string errorMessage)
        {
            foreach (var c in Claims)
            {
                if (!RAClaim.InsertUpdate(ReportClaim.DBTable, c, conn, tr, ref errorMessage))
                    return false;
            }
            return true;
        }
    }
}
