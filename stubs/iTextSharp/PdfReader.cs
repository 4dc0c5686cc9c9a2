// Stands in for iTextSharp 5's PdfReader (AGPL iTextSharp 5 is served by no registry here):
// only the members the program calls. The reading is done by PdfPig.
using UglyToad.PdfPig;

namespace iTextSharp.text.pdf
{
    public class PdfReader
    {
        internal readonly PdfDocument Document;

        public PdfReader(string filename)
        {
            Document = PdfDocument.Open(filename);
        }

        public int NumberOfPages => Document.NumberOfPages;

        public void Close()
        {
            Document.Dispose();
        }
    }
}
