/*
 * Drives a print job for a Document through one PrintDocument that is shared by a print dialog and
 * a preview dialog. BeginPrint resets a page counter. Each PrintPage event advances the counter
 * and draws the matching prepared page in one of three ways: straight onto the printer, through a
 * bitmap turned 180 degrees, or into a bitmap kept for JPEG export. The exported images are
 * written once a page leaves HasMorePages false. BeforeEndPrint runs only after a real print,
 * never after a preview.
 */
#pragma warning disable 1591
using System.Collections.Generic;
using System.Drawing;

namespace Print1
{
    public class PrintEngine
    {
        /// <summary>
        /// Zero before the first PrintPage event and 1-based after it, so the prepared page being
        /// printed is PrintPages[currentPage_ - 1].
        /// </summary>
        protected int currentPage_=0;
        protected Document source_;
        protected RectangleF page;
        protected System.Drawing.Printing.PrintDocument doc_ = new System.Drawing.Printing.PrintDocument();
        protected System.Windows.Forms.PrintPreviewDialog preview_ = new System.Windows.Forms.PrintPreviewDialog();
        protected System.Windows.Forms.PrintDialog dialog_ = new System.Windows.Forms.PrintDialog();
        /// <summary>
        /// When set, pages of a real print are captured as JPEG files named from ImagePrefixe
        /// inside ImageSavePath. If either value is null, the user is asked for a file name on the
        /// first page.
        /// </summary>
        public bool PrintToImage=false;
        public string ImagePrefixe = null;
        public string ImageSavePath = null;
        /// <summary>
        /// Holds 1-based page numbers that are printed upside down. The preview ignores this list.
        /// </summary>
        public List<int> RotatedPages = new List<int>() ;
        public       bool Landscape {
            get {
                return doc_.DefaultPageSettings.Landscape;
            }
            set {
                doc_.DefaultPageSettings.Landscape = value;
            }
        }
        public System.Drawing.Printing.Duplex Duplex
        {
            get
            {
                return doc_.DefaultPageSettings.PrinterSettings.Duplex;
            }
            set
            {
                doc_.DefaultPageSettings.PrinterSettings.Duplex = value;
            }
        }
        /// <summary>
        /// Leaves source_ null and attaches no event handlers, so only the Document constructor
        /// gives an engine that can print.
        /// </summary>
        public PrintEngine()
        {
        }

        /// <summary>
        /// The dialogs share doc_, so settings chosen in the dialog also apply to the preview.
        /// Margins are in hundredths of an inch, so 50 gives half an inch on each side.
        /// </summary>
        public PrintEngine(Document source)
        {
            source_ = source;
            dialog_.Document = doc_;
            preview_.Document = doc_;
            doc_.PrintPage += doc__PrintPage;
            doc_.BeginPrint += doc__BeginPrint;
            doc_.EndPrint += doc__EndPrint;
            dialog_.PrinterSettings.PrintToFile = false;
            doc_.DefaultPageSettings.Margins.Left=50;
            doc_.DefaultPageSettings.Margins.Top = 50;
            doc_.DefaultPageSettings.Margins.Right = 50;
            doc_.DefaultPageSettings.Margins.Bottom = 50;

        }


        public virtual void BeforeEndPrint()
        {

        }
        private void doc__EndPrint(object sender, System.Drawing.Printing.PrintEventArgs e)
        {
            if (!doc_.PrintController.IsPreview)
                BeforeEndPrint();
        }
        /// <summary>
        /// Resetting the counter here lets the same engine print or preview again, starting from
        /// page 1.
        /// </summary>
        private void doc__BeginPrint(object sender, System.Drawing.Printing.PrintEventArgs e)
        {
            currentPage_ = 0;

        }
       
        List<Bitmap> images_ = new List<Bitmap>();
        private void doc__PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            Graphics g=e.Graphics;
            g.PageUnit = System.Drawing.GraphicsUnit.Inch;
            // MarginBounds is in hundredths of an inch while the page unit is inches, so a left
            // margin of 50 becomes 0.5.
            page = new RectangleF(e.MarginBounds.Left / 100f, e.MarginBounds.Top / 100f, e.MarginBounds.Width / 100.0f, e.MarginBounds.Height / 100.0f);
            source_.PreparePrintPages(g, page);
            currentPage_++;
            if (PrintToImage && !doc_.PrintController.IsPreview)
            {
                if (currentPage_ == 1)
                    images_.Clear();
                if (currentPage_==1)
                {
                    if (ImageSavePath==null||ImagePrefixe==null)
                    {
                        System.Windows.Forms.SaveFileDialog d = new System.Windows.Forms.SaveFileDialog();
                        d.Filter ="JPEG Images | *.jpg";
                        // If the dialog is cancelled, both values stay null and no image is
                        // captured during this job.
                        if (d.ShowDialog()==System.Windows.Forms.DialogResult.OK)
                        {
                            System.IO.FileInfo fi = new System.IO.FileInfo(d.FileName);
                            ImageSavePath = fi.Directory.FullName;
                            ImagePrefixe = fi.Name.Replace(".jpg","");
                        }
                    }
                }
                if (ImageSavePath != null && ImagePrefixe != null)
                {
                    // The bitmap is sized to PageBounds at 100 dpi, so one pixel is one hundredth
                    // of an inch and the bitmap covers the whole page. In this branch nothing is
                    // drawn on the printer's Graphics.
                    Bitmap bm = new Bitmap(e.PageBounds.Width, e.PageBounds.Height, e.Graphics);
                    bm.SetResolution(100, 100);
                    Graphics gr = Graphics.FromImage(bm);
                    gr.PageUnit = GraphicsUnit.Inch;
                    gr.Clear(Color.White);
                    PrintPage(e, gr);
                    gr.Dispose();
                    images_.Add(bm);
                }
            }
            else
            if (RotatedPages.Contains(currentPage_) && !doc_.PrintController.IsPreview)
            {
                Bitmap bm = new Bitmap(e.PageBounds.Width, e.PageBounds.Height, e.Graphics);
                bm.SetResolution(100, 100);
                Graphics gr = Graphics.FromImage(bm);
                gr.PageUnit = System.Drawing.GraphicsUnit.Inch;
                gr.Clear(Color.White);
                PrintPage(e, gr);
                
                bm.RotateFlip(RotateFlipType.Rotate180FlipNone);
                
                // The destination is given in inches to match the page unit. An 850 x 1100 pixel
                // bitmap at 100 dpi lands as 8.5 x 11 inches.
                RectangleF dst = new RectangleF(0,0,bm.Width/bm.HorizontalResolution,bm.Height/bm.VerticalResolution);
                RectangleF srs = new RectangleF(0, 0, bm.Width, bm.Height);
                e.Graphics.DrawImage(bm,dst,srs, GraphicsUnit.Pixel);
                e.Graphics.Flush();
                gr.Dispose();
                bm.Dispose();
            }
            else
            {
                PrintPage(e, e.Graphics);
            }
            // This relies on PrintPage, or an override of it, leaving HasMorePages false on the
            // last page. A single image is saved as prefix.jpg, and several images as
            // prefix_page_1.jpg, prefix_page_2.jpg and so on.
            if (!e.HasMorePages && PrintToImage && !doc_.PrintController.IsPreview && images_.Count>0)
            {
                for (int i =0;i<images_.Count;i++)
                {
                    images_[i].Save(ImageSavePath + "\\" + ImagePrefixe + (images_.Count==1?"":"_page_"+(i+1).ToString()) + ".jpg",System.Drawing.Imaging.ImageFormat.Jpeg);
                    images_[i].Dispose();
                }
            }
 
        }
        /// <summary>
        /// Subclasses can override this step; an override must set HasMorePages itself.
        /// </summary>
        public virtual void PrintPage(System.Drawing.Printing.PrintPageEventArgs e,Graphics g)
        {
            PrintCurrentPage(e,g);
        }



        public void PrintCurrentPage(System.Drawing.Printing.PrintPageEventArgs e, Graphics g)
        {
            // With 3 prepared pages, pages 1 and 2 set HasMorePages and page 3 leaves it false,
            // which ends the job.
            if (PrintCurrentPage(g) && currentPage_<=source_.PrintPages.Count-1)
                e.HasMorePages = true;
        }

        /// <summary>
        /// Expects currentPage_ to be at least 1. Once the counter passes the number of prepared
        /// pages, including when there are none, this draws nothing and returns false.
        /// </summary>
        public bool PrintCurrentPage(Graphics g)
        {
            if (currentPage_>source_.PrintPages.Count)
                return false;
            
            source_.PrintPages[currentPage_-1].Print(g);
            return true;
        }



        /// <summary>
        /// Clears the Document's prepared pages before the preview dialog starts the print events.
        /// </summary>
        public void Preview()
        {
            source_.ClearPrintPages();
            preview_.WindowState = System.Windows.Forms.FormWindowState.Maximized;
  
            preview_.ShowDialog();
        }
 

    }
}
