/*
 * Builds a two-page remittance PDF with PdfPig, placing each field at a fixed Courier column, then
 * reads it back with iTextSharp in three ways. MySimpleTextExtractionStrategy rebuilds the column
 * layout using a character width measured from the header, and RemittancePdfParser turns that text
 * into claims, an issue date and EOB descriptions. iTextSharp's plain extractor feeds
 * TestRAPdfParser, whose Trace output is captured. A last test calls the strategy's RenderWord
 * directly to check how words are laid out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf.parser;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using X12N;
using Xunit;

namespace X12N.Tests
{
    public class PdfTests
    {
        /// <summary>
        /// The character column where each header field starts, in the same order as the values
        /// passed to Row.
        /// </summary>
        static readonly int[] cols_ = { 0, 15, 26, 41, 52, 58, 61, 67, 77, 87, 93, 105, 120, 125, 145 };

        // One printed row: each value at its column of the layout in RemittancePdfParser.
        static string Row(params string[] values)
        {
            // Pads each value out to its column: Row("ICN", "MEMBER") gives "ICN", 12 spaces, then
            // "MEMBER". A value that runs past the next column still gets one separating space. A
            // null leaves its column empty, and later values still land at their own columns.
            var s = new StringBuilder();
            for (var i = 0; i < values.Length; i++)
                if (values[i] != null)
                    s.Append(' ', Math.Max(cols_[i] - s.Length, i == 0 ? 0 : 1)).Append(values[i]);
            return s.ToString();
        }

        static readonly string Header = Row("ICN", "MEMBER", "PATIENT NUMBER", "FROM DATE", "PROC", "M1", "UNITS", "BILLED", "PAID", "STATUS", "PA NUMBER", "ADJUSTED", "RSN", "EOBS", "REMARKS");

        // Two pages of Courier 7 (4.2 points a column, not the 4.8 default) with a 30 point margin.
        static string MakePdf()
        {
            // On page 1, the second line of claim …001 has no status, and the test expects it to
            // take PAID from the claim. The third line's DENY is expected to read as DENIED. Page
            // 2 covers a VOID with a thousands separator, a negative paid amount and an adjusted
            // ICN, and ends with the EOB descriptions.
            var pages = new[]
            {
                new[]
                {
                    "MEDICAID REMITTANCE ADVICE                    ISSUE DATE 03/15/2024",
                    "PROVIDER 01234567 HOME CARE",
                    Header,
                    Row("2024075000001", "AB12345C", "A123_F840", "03/01/2024", "T1019", "U1", "8", "100.00", "80.00", "PAID", "PA1234", null, null, "00242 00401", "N130"),
                    Row("2024075000001", "AB12345C", "A123_F840", "03/02/2024", "T1019", "U1", "8", "100.00", "80.00"),
                    Row("2024075000002", "AB12345C", "A123_F840", "03/03/2024", "T1019", "U1", "8", "100.00", "0.00", "DENY"),
                },
                new[]
                {
                    "PROVIDER 07654321 OTHER CARE",
                    Header,
                    Row("2024075000003", "CD67890E", "B456", "03/05/2024", "S5125", null, "4", "1,050.00", "-50.00", "VOID", null, "2024060000009", "A1", "00242"),
                    "EOB CODE DESCRIPTIONS",
                    "00242 SERVICE NOT COVERED",
                    "00401 UNITS EXCEED LIMIT",
                },
            };
            var b = new PdfDocumentBuilder();
            var font = b.AddStandard14Font(Standard14Font.Courier);
            foreach (var lines in pages)
            {
                // Lines are drawn at size 7 from y = 560 down, 12 points apart, starting 30 points
                // from the left edge.
                var page = b.AddPage(PageSize.Letter, false);
                for (var i = 0; i < lines.Length; i++)
                    page.AddText(lines[i], 7, new PdfPoint(30, 560 - 12 * i), font);
            }
            // The PDF is written to a temporary path and deleted once it has been read.
            var path = Path.GetTempFileName() + ".pdf";
            File.WriteAllBytes(path, b.Build());
            return path;
        }

        [Fact]
        public void RemittancePdfAsTheFormReadsIt()
        {
            var file = MakePdf();
            var texts = new List<string>();
            var reader = new iTextSharp.text.pdf.PdfReader(file);
            for (int page = 1; page <= reader.NumberOfPages; page++)
            {
                // Finds the header line and divides the distance from ICN to MEMBER by 15,
                // MEMBER's column. In Courier 7 each character is 4.2 points wide, so this gives
                // 4.2. If no header is found, the callback returns 4.8.
                var res = new MySimpleTextExtractionStrategy(lines =>
                {
                    foreach (var line in lines)
                    {
                        var icn = line.Words.FirstOrDefault(x => x.Text == "ICN");
                        if (icn != null)
                        {
                            var member = line.Words.FirstOrDefault(x => x.Text == "MEMBER");
                            if (member != null)
                                return (member.Start - icn.Start) / 15f;
                        }
                    }
                    return 4.8f;
                });
                texts.Add(PdfTextExtractor.GetTextFromPage(reader, page, res));
            }
            reader.Close();
            File.Delete(file);

            var ra = new RemittancePdfParser(texts);
            ra.Parse();
            Assert.Equal(2, texts.Count);
            Assert.Equal(new DateTime(2024, 3, 15), ra.IssueDate);
            Assert.Equal(4, ra.Claims.Count);
            var c = ra.Claims[0];
            Assert.Equal(new object[] { "2024075000001", "AB12345C", "A123_F840", new DateTime(2024, 3, 1), "T1019", "U1", 8m, 100m, 80m, "PAID", "PA1234", null, "01234567", "00242,00401", "N130" },
                new object[] { c.ICN, c.MemberId, c.PatientNumber, c.FromDTE, c.Proc, c.M1, c.UnitsBilled, c.Billed, c.TotalPaid, c.Status, c.PAuthNo, c.Adjusted, c.Provider, string.Join(",", c.EOBS), string.Join(",", c.Remarks) });
            // A further line of the claim takes its claim's status; a denied line reads as DENIED.
            Assert.Equal(new[] { "PAID", "DENIED" }, new[] { ra.Claims[1].Status, ra.Claims[2].Status });
            Assert.Empty(ra.Claims[1].EOBS);
            var v = ra.Claims[3];
            Assert.Equal(new object[] { "B456", null, 1050m, -50m, "VOID", "2024060000009", "A1", "07654321", "00242" },
                new object[] { v.PatientNumber, v.M1, v.Billed, v.TotalPaid, v.Status, v.Adjusted, v.AdjustmentReason, v.Provider, string.Join(",", v.EOBS) });
            Assert.Equal(new Dictionary<string, string> { { "00242", "SERVICE NOT COVERED" }, { "00401", "UNITS EXCEED LIMIT" } }, ra.Errors);
        }

        [Fact]
        public void PlainTextTestParseReportsThroughDebug()
        {
            var file = MakePdf();
            var reader = new iTextSharp.text.pdf.PdfReader(file);
            // The default extractor collapses runs of spaces into single spaces, so the assertion
            // expects the issue date to follow the title after one space.
            var texts = Enumerable.Range(1, reader.NumberOfPages).Select(p => PdfTextExtractor.GetTextFromPage(reader, p)).ToList();
            reader.Close();
            File.Delete(file);
            Assert.StartsWith("MEDICAID REMITTANCE ADVICE ISSUE DATE 03/15/2024\nPROVIDER 01234567 HOME CARE\nICN MEMBER PATIENT", texts[0]);

            var w = new StringWriter();
            // The listener is removed again after parsing, so later tests do not write into this
            // StringWriter. Flush makes sure the whole log is in w before it is read.
            var listener = new TextWriterTraceListener(w);
            Trace.Listeners.Add(listener);
            new TestRAPdfParser(texts).Parse();
            listener.Flush();
            Trace.Listeners.Remove(listener);
            var log = w.ToString();
            Assert.Contains("page 1: issue date 03/15/2024", log);
            Assert.Contains("ICN 2024075000001 MEMBER AB12345C STATUS (none) AMOUNTS 100.00 80.00", log);
            Assert.Contains("ICN 2024075000003 MEMBER CD67890E STATUS VOID AMOUNTS 1,050.00 -50.00", log);
            Assert.Contains("page 2: EOB 00401", log);
            Assert.Contains("2 pages, 4 claim lines", log);
        }

        [Fact]
        public void StrategyLaysWordsAtTheirColumns()
        {
            // The callback fixes the width at 4.8 points per column. Words rendered out of order
            // still come out sorted: y 100 and 100.4 share a line, y 90 starts the next one, and
            // within a line words are ordered by x.
            var s = new MySimpleTextExtractionStrategy(lines => 4.8f);
            s.RenderWord("C", 50, 100.4f);
            s.RenderWord("D", 0, 90);
            s.RenderWord("B", 48, 100);
            s.RenderWord("A", 0, 100);
            // B at 48 / 4.8 = column 10; C would round to 10 too, so it goes one space after B.
            Assert.Equal("A         B C\nD\n", s.GetResultantText());
        }
    }
}
