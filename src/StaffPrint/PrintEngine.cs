/*
 * Drives printing and print preview of a Document through a WinForms PrintDocument, whose
 * BeginPrint, PrintPage and EndPrint events the Document constructor wires up. BeginPrint resets
 * the page counter. Each PrintPage call has the Document prepare its pages for the margin
 * rectangle, advances the 1-based counter and draws the matching prepared page. Outside preview, a
 * page can instead be rendered to a 100 dpi bitmap, which is either kept for saving as JPEG files
 * after the last page or turned 180 degrees and drawn onto the printer. Subclasses can override
 * PrintPage to draw custom content and BeforeEndPrint to act when a real print job ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
namespace StaffPrint
{
    public class PrintEngine
    {
        /// <summary>
        /// 1-based number of the page being printed: zero before the first PrintPage event, then
        /// raised once per page.
        /// </summary>
        protected int currentPage_;
        protected Document source_;
        protected PrintDocument doc_=new PrintDocument();
        public bool Landscape
        {
            get
            {
                return doc_.DefaultPageSettings.Landscape;
            }
            set
            {
                doc_.DefaultPageSettings.Landscape=value;
            }
        }
        protected System.Drawing.RectangleF page;
        
        protected System.Windows.Forms.PrintPreviewDialog preview_=new PrintPreviewDialog();
        protected System.Windows.Forms.PrintDialog dialog_=new PrintDialog();
        public PrintEngine()
        {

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
        /// When set, real printing renders each page into a bitmap kept for JPEG export instead of
        /// drawing it on the printer graphics; preview ignores it.
        /// </summary>
        public bool PrintToImage = false;
        public string ImagePrefixe;
        public string ImageSavePath;
        private List<Bitmap> images_ = new List<Bitmap>();
        /// <summary>
        /// 1-based page numbers, compared with currentPage_, that print turned 180 degrees; not
        /// used in preview or image mode.
        /// </summary>
        public List<int> RotatedPages = new List<int>();
        /// <summary>
        /// Only this constructor hooks the event handlers and links both dialogs to doc_; margins
        /// of 50 are hundredths of an inch, so half an inch on each side.
        /// </summary>
        public PrintEngine(Document source)
        {
            source_=source;
            dialog_.Document=doc_;
            preview_.Document=doc_;
            doc_.PrintPage+=new PrintPageEventHandler(doc__PrintPage);
            doc_.BeginPrint+=new PrintEventHandler(doc__BeginPrint);
            doc_.EndPrint+=new PrintEventHandler(doc__EndPrint);
            dialog_.PrinterSettings.PrintToFile=false;
            doc_.DefaultPageSettings.Margins.Left=50;
            doc_.DefaultPageSettings.Margins.Top=50;
            doc_.DefaultPageSettings.Margins.Right=50;
            doc_.DefaultPageSettings.Margins.Bottom=50;
        }
        public virtual void BeforeEndPrint()
        {
        }

        private void doc__EndPrint(object sender, System.Drawing.Printing.PrintEventArgs e)
        {
            // BeforeEndPrint runs only when a real print job ends, not when a preview finishes.
            if (!doc_.PrintController.IsPreview) 
            {
                BeforeEndPrint();
            }
        }
        private void doc__BeginPrint(object sender, System.Drawing.Printing.PrintEventArgs e)
        {
            currentPage_=0;
        }

        private void doc__PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
        {
            System.Drawing.Graphics g=e.Graphics;
            g.PageUnit =System.Drawing.GraphicsUnit.Inch;
            // Margin bounds come in hundredths of an inch, so dividing by 100 matches the Inch
            // page unit; a left margin of 50 becomes 0.5.
            page=new RectangleF((float)e.MarginBounds.Left/100,(float)e.MarginBounds.Top/100,(float)e.MarginBounds.Width/100,(float)e.MarginBounds.Height/100);
            source_.PreparePrintPages(g,page);
            currentPage_++;
            if (PrintToImage && (!(doc_.PrintController.IsPreview)))
            {
                // A real print run starts at page 1, so images left from an earlier run are
                // dropped here.
                if (currentPage_ == 1) images_.Clear();
                if (currentPage_ == 1)
                {
                    // The save dialog appears only when a setting is missing; if it is cancelled,
                    // no bitmaps are made, because the check below needs both values.
                    if ((ImageSavePath == null) || (ImagePrefixe == null))
                    {
                        SaveFileDialog dlg = new SaveFileDialog();
                        dlg.Filter = "JPEG Images | *.jpg";
                        if (dlg.ShowDialog() == DialogResult.OK)
                        {
                            System.IO.FileInfo result = new System.IO.FileInfo(dlg.FileName);
                            ImageSavePath = result.Directory.FullName;
                            ImagePrefixe = result.Name.Replace(".jpg", "");
                        }
                    }
                }
                if ((ImageSavePath != null) && (ImagePrefixe != null))
                {
                    Bitmap bt = new Bitmap(e.PageBounds.Width, e.PageBounds.Height, e.Graphics);
                    // At 100 dpi one pixel equals one hundredth of an inch, the unit of
                    // PageBounds, so the bitmap covers the whole page at the scale the Inch unit
                    // expects.
                    bt.SetResolution(100, 100);
                    Graphics g2 = Graphics.FromImage(bt);
                    g2.PageUnit = GraphicsUnit.Inch;
                    g2.Clear(Color.White);

                    PrintPage(e, g2);
                    g2.Dispose();
                    images_.Add(bt);
                }
            }



            else
                if (RotatedPages.Contains(currentPage_) && (!(doc_.PrintController.IsPreview)))
                {
                    Bitmap bt = new Bitmap(e.PageBounds.Width, e.PageBounds.Height, e.Graphics);
                    bt.SetResolution(100, 100);
                    Graphics g2 = Graphics.FromImage(bt);
                    g2.PageUnit = GraphicsUnit.Inch;
                    g2.Clear(Color.White);
                    PrintPage(e, g2);
                    bt.RotateFlip(RotateFlipType.Rotate180FlipNone);
                    // Pixels divided by the 100 dpi resolution give the destination size in
                    // inches, matching the printer graphics' Inch unit; an 850 pixel width draws
                    // 8.5 inches wide.
                    RectangleF bounds = new RectangleF(0, 0, bt.Width / bt.HorizontalResolution, bt.Height / bt.VerticalResolution);
                    RectangleF src = new RectangleF(0, 0, bt.Width, bt.Height);
                    e.Graphics.DrawImage(bt, bounds, src, GraphicsUnit.Pixel);
                    e.Graphics.Flush();
                    g2.Dispose();
                    bt.Dispose();
                }
                else
                    PrintPage(e, e.Graphics);
            // PrintCurrentPage has set HasMorePages during this call, so this runs once after the
            // final page; a single image gets no suffix, while several get _page_1, _page_2 and so
            // on.
            if (!e.HasMorePages && PrintToImage && (!(doc_.PrintController.IsPreview)) && (images_.Count > 0))
            {
                for (int i = 0; i < images_.Count; i++)
                {
                    images_[i].Save(ImageSavePath + "\\" + ImagePrefixe + (images_.Count > 1 ? ("_page_" + (i + 1).ToString()) : "") + ".jpg", System.Drawing.Imaging.ImageFormat.Jpeg);
                    images_[i].Dispose();
                }
            }


        }
            
        /// <summary>
        /// override to geerate printings of custom pages, throw undefined interfaces (e.g. WinForms)
        /// </summary>
        /// <param name="g"></param>
        public virtual void PrintPage(PrintPageEventArgs e,Graphics g)
        {            
            PrintCurrentPage(e, g);
        }
        /// <summary>
        /// print page, defined by currentPage_, using PrintPageEventArgs e
        /// </summary>
        /// <param name="g"></param>
        public void PrintCurrentPage(PrintPageEventArgs e, Graphics g)
        {
            // More pages follow only while currentPage_ is below the count; with three prepared
            // pages, page 2 sets HasMorePages and page 3 leaves it false, ending the job.
            if (PrintCurrentPage( g) && currentPage_ <= source_.PrintPages.Count - 1)
                e.HasMorePages=true;
        }
        /// <summary>
        /// print page, defined by currentPage_, using Graphics g
        /// </summary>
        /// <param name="g"></param>
        public bool PrintCurrentPage(Graphics g)
        {
            
            // currentPage_ is 1-based, hence the index minus one; a counter past the count prints
            // nothing and returns false.
            if (currentPage_ <= source_.PrintPages.Count)
            {
                source_.PrintPages[currentPage_ - 1].Print(g);                
                return true;
            }
            return false;
        }
        
        public void Preview()
        {
            // Prepared pages are cleared before the dialog drives a preview print cycle through
            // doc_.
            source_.ClearPrintPages();
           
            preview_.WindowState = FormWindowState.Maximized;
            preview_.ShowDialog();
        }
    }
}
