/*
 * Turns WPF content into a PDF in two steps. It first serializes the content into an XPS package
 * held in memory, then passes that package to PdfSharp's XPS converter. A separate helper sends a
 * FlowDocument straight to a local print queue, chosen by name, in landscape.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Printing;
using System.Windows;
using PdfSharp.Xps;
using System.Windows.Xps.Packaging;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Xps.Serialization;
using System.Windows.Media;

namespace Zalsaria
{
    public class ReportHelper
    {
        // ПЕЧАТЬ В PDF ВСЕГО ЧТО ЕСТЬ ВИЗУАЛЬНОГО
        private static void SaveVisualAsPdf(Visual visual, string filePath)
        {
            // The XPS package exists only in memory; the PDF at filePath is the only file written.
            using (var stream = new MemoryStream())
            {
                var package = Package.Open(stream, FileMode.Create);
                var doc = new XpsDocument(package);
                var writer = XpsDocument.CreateXpsDocumentWriter(doc);
                writer.Write(visual);
                // The document and the package are closed before the stream is read, so all their
                // parts have been written into it.
                doc.Close();
                package.Close();

                // Rewind the stream
                stream.Position = 0;

                PdfSharp.Xps.XpsModel.XpsDocument xpsDocument = PdfSharp.Xps.XpsModel.XpsDocument.Open(stream);
                PdfSharp.Xps.XpsConverter.Convert(xpsDocument, filePath, 0);
            }
        }

        public static void SaveFlowDocumentAsPdf(FlowDocument fd, string filePath)
        {
            using (var stream = new MemoryStream())
            {
                using (Package package = Package.Open(stream, FileMode.Create, FileAccess.ReadWrite))
                {
                    // Maximum compression makes the in-memory package smaller. The nested usings
                    // dispose the package before the stream is rewound.
                    using (XpsDocument xpsDoc = new XpsDocument(package, System.IO.Packaging.CompressionOption.Maximum))
                    {
                        XpsSerializationManager rsm = new XpsSerializationManager(new XpsPackagingPolicy(xpsDoc), false);
                        
                        // The paginator lays the FlowDocument out into fixed pages before they are
                        // serialized.
                        DocumentPaginator paginator = ((IDocumentPaginatorSource)fd).DocumentPaginator;
                        rsm.SaveAsXaml(paginator);

                        // Commit completes serialization before the XPS document and package are
                        // disposed.
                        rsm.Commit();
                    }
                }

                // Rewind the stream
                stream.Position = 0;

                PdfSharp.Xps.XpsModel.XpsDocument xpsDocument = PdfSharp.Xps.XpsModel.XpsDocument.Open(stream);
                PdfSharp.Xps.XpsConverter.Convert(xpsDocument, filePath, 0);
            }
        }

        private static void PrintWithDialog(FlowDocument document, string description)
        {
            using (var printServer = new LocalPrintServer())
            {
                var pdialog = new PrintDialog();
                var queues = printServer.GetPrintQueues();

                // Queue choice: an exact "Microsoft Print to PDF" name wins, then any name
                // containing "PDF", then any containing "XPS". If none match, PrintQueue is set to
                // null.
                var pdfQueue = queues.FirstOrDefault(q => q.Name.Contains("PDF"));

                // First try to find exact match for Microsoft Print to PDF
                foreach (var q in queues)
                {
                    if (q.Name == "Microsoft Print to PDF")
                    {
                        pdfQueue = q;
                        break;
                    }
                }

                if (pdfQueue == null)
                    pdfQueue = queues.FirstOrDefault(q => q.Name.Contains("XPS"));

                pdialog.PrintTicket.PageOrientation = PageOrientation.Landscape;
                pdialog.PrintQueue = pdfQueue;
                // No dialog is shown. PrintDocument sends the paginated document straight to the
                // chosen queue, with the description as the job name.
                pdialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, description);
            }
        }
    }
}
