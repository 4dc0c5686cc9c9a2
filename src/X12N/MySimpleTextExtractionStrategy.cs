using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf.parser;

namespace X12N
{
    /// <summary>
    /// Rebuilds the fixed-pitch layout of a printed page: words are gathered into lines by their
    /// baseline, the callback returns the points per character column, and each word is laid at
    /// column x / scale (rounded), always at least one space after the word before it.
    /// </summary>
    public class MySimpleTextExtractionStrategy : ITextExtractionStrategy
    {
        public class Word
        {
            public string Text { get; set; }
            public float Start { get; set; }
        }

        public class Line
        {
            public float Baseline { get; set; }
            /// <summary>Left to right.</summary>
            public List<Word> Words { get; } = new List<Word>();
        }

        readonly Func<IEnumerable<Line>, float> scale_;
        readonly List<Line> lines_ = new List<Line>();

        public MySimpleTextExtractionStrategy(Func<IEnumerable<Line>, float> scale)
        {
            scale_ = scale;
        }

        public void RenderWord(string text, float start, float baseline)
        {
            // Words whose baselines are less than one point apart share a line.
            var line = lines_.FirstOrDefault(l => Math.Abs(l.Baseline - baseline) < 1f);
            if (line == null)
                lines_.Add(line = new Line { Baseline = baseline });
            line.Words.Add(new Word { Text = text, Start = start });
        }

        /// <summary>The lines from top to bottom, each ending in "\n".</summary>
        public string GetResultantText()
        {
            var lines = lines_.OrderByDescending(l => l.Baseline).ToList();
            foreach (var l in lines)
                l.Words.Sort((a, b) => a.Start.CompareTo(b.Start));
            var scale = scale_(lines);
            var text = new StringBuilder();
            foreach (var l in lines)
            {
                var row = new StringBuilder();
                foreach (var w in l.Words)
                {
                    var col = Math.Max((int)Math.Round(w.Start / scale), row.Length == 0 ? 0 : row.Length + 1);
                    row.Append(' ', col - row.Length).Append(w.Text);
                }
                text.Append(row).Append('\n');
            }
            return text.ToString();
        }
    }
}
