/*
 * Each 837 transaction's segments are scanned in order. The last billing provider (NM1*85),
 * subscriber (NM1*IL) and patient (NM1*QC) names are held as four-element arrays until a CLM turns
 * them into a Client. LX opens a line under the current claim, and SV1, DTP*472, REF and NM1*82
 * fill it. HL segments clear this context according to their level. After all transactions, a
 * second pass gives each line its provider and reference, falling back to the claim's.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace X12N
{
    /// <summary>
    /// The 837P (professional claim, 005010X222A1) transactions of an interchange: one Client per
    /// CLM with its LX service lines.
    /// </summary>
    public class X12Parser837 : X12Parser
    {
        public class Client
        {
            public string LastName { get; set; }    // patient NM1*QC, else subscriber NM1*IL: NM103
            public string FirstName { get; set; }   // NM104
            public string IDType { get; set; }      // subscriber NM108
            public string ID { get; set; }          // subscriber NM109
            public string ClaimId { get; set; }     // CLM01
            public List<LX> LXRecords { get; } = new List<LX>();

            internal string[] Provider;             // NM1*82 of the claim, else the billing provider NM1*85
            internal string[] Ref;                  // first REF of the claim
        }

        public class LX
        {
            public decimal? Amount { get; set; }    // SV102
            public decimal? Units { get; set; }     // SV104
            public DateTime Date { get; set; }      // DTP*472 (start of a range)
            public string CPT { get; set; }         // SV101-2
            /// <summary>The line's first REF, else the claim's first REF.</summary>
            public string RefType { get; set; }
            public string RefId { get; set; }
            /// <summary>Rendering provider NM1*82 of the line, else of the claim, else the billing provider.</summary>
            public string LastName { get; set; }
            public string FirstName { get; set; }
            public string IDType { get; set; }
            public string ID { get; set; }

            /// <summary>
            /// The NM1*82 array and first REF segment seen after this LX; both are resolved into
            /// the public fields at the end of Parse.
            /// </summary>
            internal string[] Provider;
            internal string[] Ref;
        }

        public List<Client> Clients { get; } = new List<Client>();

        public X12Parser837(string text) : base(text)
        {
        }

        public void Parse()
        {
            // Clearing makes Parse repeatable without duplicating clients.
            Clients.Clear();
            foreach (var t in Transactions.Where(t => t.Type == "837"))
            {
                string[] billing = null, subscriber = null, patient = null;
                Client claim = null;
                LX line = null;
                foreach (var s in t.Segments)
                {
                    switch (s[0])
                    {
                        case "HL":
                            // HL 20 clears the billing provider, 20 or 22 clears the subscriber,
                            // and any HL clears the patient. A dependent HL 23 therefore keeps the
                            // billing provider and subscriber of its parent. Claim and line are
                            // cleared so that segments under a new HL never attach to the previous
                            // claim.
                            if (El(s, 3) == "20")
                                billing = null;
                            if (El(s, 3) == "20" || El(s, 3) == "22")
                                subscriber = null;
                            patient = null;
                            claim = null;
                            line = null;
                            break;
                        case "NM1":
                            // The order of last name, first name, NM108 and NM109 is what the CLM
                            // case and the final pass index by 0 to 3.
                            var name = new[] { El(s, 3), El(s, 4), El(s, 8), El(s, 9) };
                            // NM1*82 goes to the open line, else to the open claim; 85, IL and QC
                            // are recorded only before a CLM, so an IL after a CLM is ignored.
                            if (line != null && El(s, 1) == "82")
                                line.Provider = name;
                            else if (line == null && claim != null && El(s, 1) == "82")
                                claim.Provider = name;
                            else if (claim == null && El(s, 1) == "85")
                                billing = name;
                            else if (claim == null && El(s, 1) == "IL")
                                subscriber = name;
                            else if (claim == null && El(s, 1) == "QC")
                                patient = name;
                            break;
                        case "CLM":
                            // The name comes from the patient when present, else from the
                            // subscriber, while the ID comes from the subscriber when known. For a
                            // dependent's claim this gives the patient's name with the
                            // subscriber's ID. With neither, an empty array yields null fields
                            // instead of an error.
                            var who = patient ?? subscriber ?? new string[4];
                            var id = subscriber ?? who;
                            claim = new Client { LastName = who[0], FirstName = who[1], IDType = id[2], ID = id[3], ClaimId = El(s, 1), Provider = billing };
                            Clients.Add(claim);
                            line = null;
                            break;
                        case "LX":
                            if (claim == null)
                                break;
                            line = new LX();
                            claim.LXRecords.Add(line);
                            break;
                        case "SV1":
                            if (line == null)
                                break;
                            line.CPT = Comp(El(s, 1), 2);
                            line.Amount = Amount(El(s, 2));
                            // Left null when SV104 is absent; no default is applied.
                            line.Units = Amount(El(s, 4));
                            break;
                        case "DTP":
                            // Each DTP*472 overwrites the date, and one that is missing or does
                            // not parse leaves DateTime's default value.
                            if (line != null && El(s, 1) == "472")
                                line.Date = Date(El(s, 3)) ?? default(DateTime);
                            break;
                        case "REF":
                            // The whole segment is kept and the first REF wins; a REF between CLM
                            // and the first LX goes to the claim.
                            if (line != null)
                                line.Ref = line.Ref ?? s;
                            else if (claim != null)
                                claim.Ref = claim.Ref ?? s;
                            break;
                    }
                }
            }
            // Runs once after all transactions, over every Client gathered.
            foreach (var c in Clients)
                foreach (var l in c.LXRecords)
                {
                    // The line's provider is used, else the claim's NM1*82 or billing array; with
                    // none, an empty array gives null fields.
                    var p = l.Provider ?? c.Provider ?? new string[4];
                    l.LastName = p[0];
                    l.FirstName = p[1];
                    l.IDType = p[2];
                    l.ID = p[3];
                    var r = l.Ref ?? c.Ref;
                    // REF01 becomes the type and REF02 the ID.
                    l.RefType = r == null ? null : El(r, 1);
                    l.RefId = r == null ? null : El(r, 2);
                }
        }
    }
}
