using System;

namespace DBMapper
{
    /// <summary>A date value that may be null where a DateTime cannot (button tags, dialog results).</summary>
    public class DTime
    {
        public DTime(DateTime date)
        {
            Date = date;
        }

        public DateTime Date { get; }

        public static DTime Now => new DTime(DateTime.Now);

        /// <summary>"MM/dd/yyyy" with the given separator; "" for null.</summary>
        public static string ToMMddyyyy(DTime d, string separator)
        {
            return d == null ? "" : d.Date.ToMMddyyyy(separator);
        }

        /// <summary>"yyyy/MM/dd" with the given separator; "" for null.</summary>
        public static string ToyyyyMMdd(DTime d, string separator)
        {
            return d == null ? "" : string.Join(separator, d.Date.Year.ToString("0000"), d.Date.Month.ToString("00"), d.Date.Day.ToString("00"));
        }

        /// <summary>"MM/dd/yyyy - MM/dd/yyyy"; a missing end is left empty.</summary>
        public static string IntervalText(DateTime? from, DateTime? to)
        {
            return (from?.ToMMddyyyy("/") ?? "") + " - " + (to?.ToMMddyyyy("/") ?? "");
        }
    }

    public static class DTimeExtensions
    {
        public static string ToMMddyyyy(this DateTime d, string separator)
        {
            return string.Join(separator, d.Month.ToString("00"), d.Day.ToString("00"), d.Year.ToString("0000"));
        }

        public static string IntervalTextEx(this DateTime from, DateTime to)
        {
            return DTime.IntervalText(from, to);
        }
    }
}
