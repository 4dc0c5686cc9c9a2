/*
 * Each page's text is split into lines, and each line into single-spaced words. A line is checked
 * for an issue date, then for the legend heading or a claim line that starts with an ICN. Once the
 * heading appears, every later line on that page is printed as a code. Counts of claim lines are
 * printed for each page and for all pages together. The date, ICN and amount tests all come from
 * RemittancePdfParser.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace X12N
{
    /// <summary>
    /// A check of a PDF remittance read with the plain text extraction (single-spaced words, no
    /// columns): reports through Debug output, page by page, the issue date, each claim line
    /// (ICN, member, status, amounts) and the legend codes it finds.
    /// </summary>
    public class TestRAPdfParser
    {
        /// <summary>
        /// A claim line's status is the first of its words that matches one of these, else
        /// "(none)".
        /// </summary>
        static readonly string[] statuses_ = { "PAID", "DENY", "VOID", "PEND" };

        readonly List<string> pages_;

        public TestRAPdfParser(List<string> pageTexts)
        {
            pages_ = pageTexts;
        }

        public void Parse()
        {
            var total = 0;
            for (var p = 0; p < pages_.Count; p++)
            {
                var claims = 0;
                // Reset for each page, so the legend state from one page never carries into the
                // next.
                var legend = false;
                foreach (var line in pages_[p].Split('\n'))
                {
                    // Removing '\r' handles CRLF text, and dropping empty entries turns runs of
                    // spaces into single word breaks.
                    var words = line.Split(new[] { ' ', '\r' }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                        continue;
                    var text = string.Join(" ", words);
                    var date = RemittancePdfParser.FindIssueDate(text);
                    if (date != null)
                        Debug.Print("page {0}: issue date {1:MM/dd/yyyy}", p + 1, date);
                    // The legend test comes before the ICN test, so after the heading no line is
                    // read as a claim; the heading line itself is not printed.
                    if (legend)
                        Debug.Print("page {0}: EOB {1}", p + 1, words[0]);
                    else if (text.StartsWith("EOB CODE DESCRIPTIONS"))
                        legend = true;
                    else if (RemittancePdfParser.IsIcn(words[0]))
                    {
                        claims++;
                        var status = words.FirstOrDefault(statuses_.Contains) ?? "(none)";
                        // An amount must contain a dot and parse: "12.50" is kept, while "100" is
                        // dropped even though it is numeric.
                        var amounts = words.Where(w => w.Contains('.') && RemittancePdfParser.ToAmount(w) != null);
                        Debug.Print("page {0}: ICN {1} MEMBER {2} STATUS {3} AMOUNTS {4}", p + 1, words[0],
                            words.Length > 1 ? words[1] : "", status, string.Join(" ", amounts));
                    }
                }
                Debug.Print("page {0}: {1} claim lines", p + 1, claims);
                total += claims;
            }
            Debug.Print("{0} pages, {1} claim lines", pages_.Count, total);
        }
    }
}
