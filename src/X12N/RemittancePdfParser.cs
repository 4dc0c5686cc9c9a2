using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace X12N
{
    // The PDF remittance advice, as its page text comes out of MySimpleTextExtractionStrategy: a
    // fixed-pitch report in which every word stands at the column it was printed at.
    //
    //   MEDICAID REMITTANCE ADVICE                     ISSUE DATE 03/15/2024     the first date after "ISSUE DATE" is IssueDate
    //   PROVIDER 01234567 <name>                                                 the id is the Provider of the claim lines below it
    //   ICN            MEMBER     PATIENT NUMBER FROM DATE  PROC  M1 UNITS BILLED    PAID      STATUS PA NUMBER   ADJUSTED       RSN  EOBS                REMARKS
    //   2024075000001  AB12345C   A123_F840      03/01/2024 T1019 U1 8     100.00    80.00     PAID   PA1234      ...
    //   EOB CODE DESCRIPTIONS                                                    the rest of the page is the legend
    //   00242 SERVICE NOT COVERED FOR MEMBER AGE                                 "<code> <description>", giving Errors
    //
    // Columns count from the "ICN" header word (MEMBER is 15 columns to its right): ICN 0,
    // MEMBER 15, PATIENT NUMBER 26, FROM DATE 41, PROC 52, M1 58, UNITS 61, BILLED 67, PAID 77,
    // STATUS 87, PA NUMBER 93, ADJUSTED 105, RSN 120, EOBS 125, REMARKS 145. Values are left
    // aligned, and a word belongs to the column that starts at or left of it (one column of
    // slack for rounding). A claim line is a row whose first word is an all-digit ICN at column 0.
    // STATUS is PAID, DENY, VOID or PEND, and DENY is read as DENIED, the status the program
    // tests for. It is blank on the further lines of a claim with several lines, which share the
    // claim's ICN and take the status of the line before them; EOBS and REMARKS hold
    // codes separated by spaces; amounts may carry a sign and thousands commas. Every page with
    // claim lines repeats the header row, as the strategy's scale comes from it.
    public class RemittancePdfParser
    {
        static readonly string[] columns_ = { "ICN", "MEMBER", "PATIENT", "FROM", "PROC", "M1", "UNITS", "BILLED", "PAID", "STATUS", "PA", "ADJUSTED", "RSN", "EOBS", "REMARKS" };
        static readonly int[] starts_ = { 0, 15, 26, 41, 52, 58, 61, 67, 77, 87, 93, 105, 120, 125, 145 };

        readonly List<string> pages_;

        public List<ClaimLine> Claims { get; } = new List<ClaimLine>();
        public DateTime? IssueDate { get; private set; }
        /// <summary>EOB code → description, from the legend.</summary>
        public Dictionary<string, string> Errors { get; } = new Dictionary<string, string>();

        public RemittancePdfParser(List<string> pageTexts)
        {
            pages_ = pageTexts;
        }

        public void Parse()
        {
            Claims.Clear();
            Errors.Clear();
            IssueDate = null;
            var offset = 0;
            string provider = null;
            foreach (var page in pages_)
            {
                var legend = false;
                foreach (var line in page.Split('\n'))
                {
                    var words = Words(line);
                    if (words.Count == 0)
                        continue;
                    var text = string.Join(" ", words.Select(w => w.Value));
                    if (legend)
                    {
                        if (words.Count > 1 && !Errors.ContainsKey(words[0].Value))
                            Errors.Add(words[0].Value, text.Substring(words[0].Value.Length + 1));
                    }
                    else if (text.StartsWith("EOB CODE DESCRIPTIONS"))
                        legend = true;
                    else if (words[0].Value == "PROVIDER" && words.Count > 1)
                        provider = words[1].Value;
                    else if (words[0].Value == "ICN" && words.Any(w => w.Value == "MEMBER"))
                        offset = words[0].Key;
                    else if (IsIcn(words[0].Value) && words[0].Key <= offset + 1)
                    {
                        var claim = ToClaim(words, offset, provider);
                        if (string.IsNullOrEmpty(claim.Status))
                            claim.Status = Claims.LastOrDefault(c => c.ICN == claim.ICN)?.Status;
                        Claims.Add(claim);
                    }
                    IssueDate = IssueDate ?? FindIssueDate(text);
                }
            }
        }

        static ClaimLine ToClaim(List<KeyValuePair<int, string>> words, int offset, string provider)
        {
            var cells = new Dictionary<string, List<string>>();
            foreach (var w in words)
            {
                var col = w.Key - offset + 1;
                var i = Array.FindLastIndex(starts_, s => s <= col);
                var name = columns_[Math.Max(i, 0)];
                if (!cells.ContainsKey(name))
                    cells[name] = new List<string>();
                cells[name].Add(w.Value);
            }
            string Cell(string name) => cells.ContainsKey(name) ? string.Join(" ", cells[name]) : null;
            var line = new ClaimLine
            {
                ICN = Cell("ICN"),
                MemberId = Cell("MEMBER"),
                PatientNumber = Cell("PATIENT") ?? "",
                FromDTE = ToDate(Cell("FROM")),
                Proc = Cell("PROC"),
                M1 = Cell("M1"),
                UnitsBilled = ToAmount(Cell("UNITS")),
                Billed = ToAmount(Cell("BILLED")),
                TotalPaid = ToAmount(Cell("PAID")),
                Status = Cell("STATUS") == "DENY" ? "DENIED" : Cell("STATUS"),
                PAuthNo = Cell("PA"),
                Adjusted = Cell("ADJUSTED"),
                AdjustmentReason = Cell("RSN"),
                Provider = provider
            };
            if (cells.ContainsKey("EOBS"))
                line.EOBS.AddRange(cells["EOBS"]);
            if (cells.ContainsKey("REMARKS"))
                line.Remarks.AddRange(cells["REMARKS"]);
            return line;
        }

        /// <summary>The words of a line with the column each starts at.</summary>
        internal static List<KeyValuePair<int, string>> Words(string line)
        {
            return Regex.Matches(line.TrimEnd('\r'), @"\S+").Cast<Match>()
                .Select(m => new KeyValuePair<int, string>(m.Index, m.Value)).ToList();
        }

        internal static bool IsIcn(string word)
        {
            return word.Length >= 9 && word.All(char.IsDigit);
        }

        internal static decimal? ToAmount(string s)
        {
            return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null;
        }

        internal static DateTime? ToDate(string s)
        {
            return DateTime.TryParseExact(s, new[] { "MM/dd/yyyy", "MM/dd/yy", "M/d/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null;
        }

        /// <summary>The first date after "ISSUE DATE" in a line of single-spaced words.</summary>
        internal static DateTime? FindIssueDate(string text)
        {
            var i = text.IndexOf("ISSUE DATE ", StringComparison.Ordinal);
            return i < 0 ? null : text.Substring(i + 11).Split(' ').Select(ToDate).FirstOrDefault(d => d != null);
        }
    }
}
