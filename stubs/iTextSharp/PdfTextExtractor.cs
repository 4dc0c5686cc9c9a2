// Stands in for iTextSharp 5's PdfTextExtractor (AGPL iTextSharp 5 is served by no registry here):
// only the two GetTextFromPage calls the program makes, and a strategy interface holding just what
// the program's own strategy needs. PdfPig reads the words and their positions.
using System;
using System.Collections.Generic;
using System.Linq;

namespace iTextSharp.text.pdf.parser
{
    /// <summary>
    /// Receives the words of one page and builds its text.
    /// </summary>
    public interface ITextExtractionStrategy
    {
        /// <summary>One word: its text, the x of its first letter and its baseline y, in PDF points (y grows upwards).</summary>
        void RenderWord(string text, float start, float baseline);

        string GetResultantText();
    }

    public static class PdfTextExtractor
    {
        /// <summary>
        /// Page text as lines from top to bottom, the words of a line left to right and joined by
        /// one space. Pages are numbered from 1.
        /// </summary>
        public static string GetTextFromPage(PdfReader reader, int page)
        {
            return GetTextFromPage(reader, page, new LineStrategy());
        }

        public static string GetTextFromPage(PdfReader reader, int page, ITextExtractionStrategy strategy)
        {
            foreach (var w in reader.Document.GetPage(page).GetWords())
            {
                var origin = w.Letters[0].StartBaseLine;
                strategy.RenderWord(w.Text, (float)origin.X, (float)origin.Y);
            }
            return strategy.GetResultantText();
        }

        class LineStrategy : ITextExtractionStrategy
        {
            readonly List<KeyValuePair<float, List<KeyValuePair<float, string>>>> lines_ = new List<KeyValuePair<float, List<KeyValuePair<float, string>>>>();

            public void RenderWord(string text, float start, float baseline)
            {
                // Words whose baselines are less than one point apart share a line.
                var line = lines_.FirstOrDefault(l => Math.Abs(l.Key - baseline) < 1f);
                if (line.Value == null)
                    lines_.Add(line = new KeyValuePair<float, List<KeyValuePair<float, string>>>(baseline, new List<KeyValuePair<float, string>>()));
                line.Value.Add(new KeyValuePair<float, string>(start, text));
            }

            public string GetResultantText()
            {
                return string.Join("\n", lines_.OrderByDescending(l => l.Key)
                    .Select(l => string.Join(" ", l.Value.OrderBy(w => w.Key).Select(w => w.Value))));
            }
        }
    }
}
