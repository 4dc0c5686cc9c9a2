using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Common
{
    public static class CsvExport
    {
        /// <summary>
        /// A header row, then one line per row. A cell holding the separator, a quote or a line
        /// break is put in quotes, with its quotes doubled.
        /// </summary>
        public static string Generate(IEnumerable<IEnumerable<string>> rows, string separator, IEnumerable<string> headers)
        {
            var lines = new[] { headers }.Concat(rows).Select(r => string.Join(separator, r.Select(c => Cell(c, separator))));
            return string.Join("\r\n", lines) + "\r\n";
        }

        private static string Cell(string cell, string separator)
        {
            cell = cell ?? "";
            if (cell.Contains(separator) || cell.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
                return "\"" + cell.Replace("\"", "\"\"") + "\"";
            return cell;
        }

        /// <summary>
        /// Writes name + ".csv" into folder, creating the folder. open = true opens the file with
        /// the system's program for CSV files (the user's exports); false only writes it (robot task files).
        /// </summary>
        public static void Save(string name, string content, bool open, string folder)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name + ".csv");
            File.WriteAllText(path, content);
            if (open)
                Process.Start(path);
        }
    }
}
