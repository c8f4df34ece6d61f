// Stand-in for PdfSharp.Xps (not served here): only the members the app uses.
using System;
using System.Collections.Generic;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Xps.XpsModel;

namespace PdfSharp.Xps
{
    public static class XpsConverter
    {
        private const double PointsPerXpsUnit = 72.0 / 96.0;
        private const string FontFamily = "Arial";

        static XpsConverter()
        {
            // PDFsharp's own resolver finds Arial in the Windows fonts; a resolver set by the
            // application comes first.
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        }

        /// <summary>
        /// Writes the fixed document at docIndex of xpsDocument to pdfFilename as a PDF with one
        /// page per XPS page, of the same size, each text run set in Arial at its place.
        /// Pictures and lines are not carried over.
        /// </summary>
        public static void Convert(XpsDocument xpsDocument, string pdfFilename, int docIndex)
        {
            if (xpsDocument == null)
                throw new ArgumentNullException(nameof(xpsDocument));
            if (docIndex < 0 || docIndex >= xpsDocument.Documents.Count)
                throw new ArgumentOutOfRangeException(nameof(docIndex));

            XPdfFontOptions options = new XPdfFontOptions(PdfFontEncoding.Unicode);
            Dictionary<(double, bool), XFont> fonts = new Dictionary<(double, bool), XFont>();
            using (PdfDocument pdf = new PdfDocument())
            {
                foreach (XpsPage page in xpsDocument.Documents[docIndex])
                {
                    PdfPage pdfPage = pdf.AddPage();
                    pdfPage.Width = XUnit.FromPoint(page.Width * PointsPerXpsUnit);
                    pdfPage.Height = XUnit.FromPoint(page.Height * PointsPerXpsUnit);
                    using (XGraphics graphics = XGraphics.FromPdfPage(pdfPage))
                    {
                        foreach (XpsTextRun run in page.Runs)
                        {
                            double size = Math.Round(run.FontSize * PointsPerXpsUnit, 2);
                            XFont font;
                            if (!fonts.TryGetValue((size, run.Bold), out font))
                            {
                                font = new XFont(FontFamily, size, run.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular, options);
                                fonts.Add((size, run.Bold), font);
                            }
                            graphics.DrawString(run.Text, font, XBrushes.Black, run.X * PointsPerXpsUnit, run.Y * PointsPerXpsUnit, XStringFormats.BaseLineLeft);
                        }
                    }
                }
                // A PDF needs a page; an XPS document without any gives one blank page.
                if (pdf.PageCount == 0)
                    pdf.AddPage();
                pdf.Save(pdfFilename);
            }
        }
    }
}
