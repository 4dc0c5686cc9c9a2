/*
 * Builds the claim XML once in the constructor and keeps only its text; toBill is written with the
 * invariant culture, so 12.5 becomes "12.5" in any locale.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using DBMapper;

namespace TELBELIA.DomainModel.Billing
{
    /// <summary>One claim line as the XML text of a claim task.</summary>
    public class CreateClaim
    {
        public string XML { get; }

        public CreateClaim(string pa, string medicaid, string lastName, string firstName, float toBill, string refNumber, string provider, string renProvider,
            string refProvider, DTime dob, DTime from, DTime to, string modifier, string cpt, string sex, IEnumerable<string> icd, uint units)
        {
            // Each ICD code becomes its own Code child in the order given; an empty sequence
            // leaves an empty ICD element.
            var icdList = new XElement("ICD");
            foreach (var code in icd)
                icdList.Add(new XElement("Code", code));

            // dob, from and to must not be null, since their Date is read directly; a null string
            // argument gives an empty element, as LINQ to XML ignores null content.
            XML = new XElement("Claim",
                new XElement("PA", pa), new XElement("Medicaid", medicaid), new XElement("LastName", lastName), new XElement("FirstName", firstName),
                new XElement("ToBill", toBill.ToString(CultureInfo.InvariantCulture)), new XElement("RefNumber", refNumber), new XElement("Provider", provider),
                new XElement("RenProvider", renProvider), new XElement("RefProvider", refProvider), new XElement("DOB", dob.Date.ToString("yyyy-MM-dd")),
                new XElement("From", from.Date.ToString("yyyy-MM-dd")), new XElement("To", to.Date.ToString("yyyy-MM-dd")), new XElement("Modifier", modifier),
                new XElement("CPT", cpt), new XElement("Sex", sex), icdList, new XElement("Units", units)).ToString();
        }
    }
}
