using System;
using System.Collections.Generic;
using System.Globalization;

namespace X12N
{
    /// <summary>
    /// An X12 interchange split into transactions, segments and elements, parsed in the
    /// constructor. The separators come from the ISA segment: the element separator is the
    /// character right after "ISA", the component separator is ISA16 and the segment terminator
    /// is the character after ISA16. Line breaks around segments are ignored.
    /// </summary>
    public class X12Parser
    {
        readonly char component_;

        /// <summary>One ST…SE transaction set; Type is ST01 ("835", "271", "837").</summary>
        public class Transaction
        {
            public string Type { get; set; }
            internal readonly List<string[]> Segments = new List<string[]>();
        }

        public List<Transaction> Transactions { get; } = new List<Transaction>();

        public X12Parser(string text)
        {
            var element = text[3];
            // ISA has 16 elements, so ISA16 is the character after the 16th element separator.
            var pos = 0;
            for (var n = 0; n < 16; n++)
                pos = text.IndexOf(element, pos) + 1;
            component_ = text[pos];
            var terminator = text[pos + 1];

            Transaction current = null;
            foreach (var raw in text.Split(terminator))
            {
                var s = raw.Trim('\r', '\n');
                if (s.Length == 0)
                    continue;
                var seg = s.Split(element);
                if (seg[0] == "ST")
                {
                    current = new Transaction { Type = El(seg, 1) };
                    Transactions.Add(current);
                }
                current?.Segments.Add(seg);
                if (seg[0] == "SE")
                    current = null;
            }
        }

        /// <summary>Element i of a segment (1-based as in "CLP01"); null when missing or empty.</summary>
        internal static string El(string[] seg, int i)
        {
            return i < seg.Length && seg[i].Length > 0 ? seg[i] : null;
        }

        /// <summary>Component i (1-based) of a composite element; null when missing or empty.</summary>
        internal string Comp(string value, int i)
        {
            var parts = (value ?? "").Split(component_);
            return i <= parts.Length && parts[i - 1].Length > 0 ? parts[i - 1] : null;
        }

        internal static decimal? Amount(string s)
        {
            return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null;
        }

        /// <summary>A CCYYMMDD date; of a range "CCYYMMDD-CCYYMMDD" (RD8) the start.</summary>
        internal static DateTime? Date(string s)
        {
            if (s == null || s.Length < 8)
                return null;
            return DateTime.TryParseExact(s.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null;
        }
    }
}
