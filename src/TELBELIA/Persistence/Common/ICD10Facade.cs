using System.Diagnostics;
using System.Text.RegularExpressions;
using TELBELIA.DomainModel.Billing;

namespace TELBELIA.Persistence.Common
{
    public static class ICD10Facade
    {
        /// <summary>
        /// The code when it is an ICD-10 code (a letter, a digit, a letter or digit, then up to four
        /// more after an optional dot); null otherwise.
        /// </summary>
        public static ICD10 Get(string code)
        {
            code = (code ?? "").Trim().ToUpperInvariant();
            return Regex.IsMatch(code, @"^[A-Z][0-9][0-9A-Z](\.?[0-9A-Z]{1,4})?$") ? new ICD10 { Code = code } : null;
        }
    }

    public class ICD10Http
    {
        public static ICD10Http Identifier { get; } = new ICD10Http();

        /// <summary>
        /// Opens the page in the system's browser.
        /// </summary>
        public void OpenWebPage(string url)
        {
            Process.Start(url);
        }
    }
}
