// Stand-in for PdfSharp.Xps (not served here): only the members the app uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace PdfSharp.Xps.XpsModel
{
    /// <summary>
    /// The text of an XPS package: for each fixed document its pages, for each page the Glyphs
    /// runs with where they stand. Lengths are in XPS units (1/96 inch).
    /// </summary>
    public class XpsDocument
    {
        private XpsDocument(List<List<XpsPage>> documents)
        {
            Documents = documents;
        }

        internal List<List<XpsPage>> Documents { get; }

        /// <summary>
        /// Reads the whole package from the start of stream, which stays open.
        /// </summary>
        public static XpsDocument Open(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));
            if (stream.CanSeek)
                stream.Position = 0;
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                Dictionary<string, ZipArchiveEntry> parts = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (ZipArchiveEntry entry in archive.Entries)
                    parts[Uri.UnescapeDataString("/" + entry.FullName)] = entry;

                List<List<XpsPage>> documents = new List<List<XpsPage>>();
                XElement rels = Load(parts, "/_rels/.rels");
                XElement start = rels.Elements().FirstOrDefault(r => ((string)r.Attribute("Type") ?? "").EndsWith("/fixedrepresentation", StringComparison.Ordinal));
                if (start == null)
                    throw new InvalidDataException("The package has no fixed document sequence.");
                string sequencePart = Resolve("/", (string)start.Attribute("Target"));
                foreach (XElement reference in Load(parts, sequencePart).Elements().Where(e => e.Name.LocalName == "DocumentReference"))
                {
                    string documentPart = Resolve(sequencePart, (string)reference.Attribute("Source"));
                    List<XpsPage> pages = new List<XpsPage>();
                    foreach (XElement content in Load(parts, documentPart).Elements().Where(e => e.Name.LocalName == "PageContent"))
                        pages.Add(ReadPage(Load(parts, Resolve(documentPart, (string)content.Attribute("Source")))));
                    documents.Add(pages);
                }
                return new XpsDocument(documents);
            }
        }

        private static XpsPage ReadPage(XElement fixedPage)
        {
            XpsPage page = new XpsPage();
            page.Width = Number(fixedPage, "Width", 816);
            page.Height = Number(fixedPage, "Height", 1056);
            ReadChildren(fixedPage, Matrix.Identity, page.Runs);
            return page;
        }

        private static void ReadChildren(XElement parent, Matrix transform, List<XpsTextRun> runs)
        {
            foreach (XElement element in parent.Elements())
            {
                string name = element.Name.LocalName;
                if (name == "Canvas")
                {
                    ReadChildren(element, OwnTransform(element).Then(transform), runs);
                }
                else if (name == "Glyphs")
                {
                    // Only UnicodeString is read. Per-glyph advances given in Indices are ignored,
                    // so spacing comes from the substituted font, not from the XPS file.
                    string text = (string)element.Attribute("UnicodeString");
                    if (text != null && text.StartsWith("{}", StringComparison.Ordinal))
                        text = text.Substring(2);
                    if (string.IsNullOrWhiteSpace(text))
                        continue;
                    // Only the run's origin and a uniform size survive this transform. A rotated
                    // or skewed run keeps its scaled size but is drawn upright, whereas the real
                    // converter applies the whole matrix to the glyphs.
                    Matrix glyphTransform = OwnTransform(element).Then(transform);
                    XpsTextRun run = new XpsTextRun();
                    run.Text = text;
                    glyphTransform.Apply(Number(element, "OriginX", 0), Number(element, "OriginY", 0), out run.X, out run.Y);
                    run.FontSize = Number(element, "FontRenderingEmSize", 12) * glyphTransform.Scale;
                    run.Bold = ((string)element.Attribute("StyleSimulations") ?? "").Contains("Bold");
                    runs.Add(run);
                }
            }
        }

        /// <summary>
        /// The RenderTransform given inline ("m11,m12,m21,m22,dx,dy") or as a MatrixTransform
        /// child; transforms named as resources are not followed.
        /// </summary>
        private static Matrix OwnTransform(XElement element)
        {
            string text = (string)element.Attribute("RenderTransform");
            if (text == null)
            {
                XElement matrixTransform = element.Elements().Where(e => e.Name.LocalName.EndsWith(".RenderTransform", StringComparison.Ordinal))
                    .Elements().FirstOrDefault(e => e.Name.LocalName == "MatrixTransform");
                text = (string)matrixTransform?.Attribute("Matrix");
            }
            if (text == null || text.StartsWith("{", StringComparison.Ordinal))
                return Matrix.Identity;
            double[] m = text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            if (m.Length != 6)
                throw new InvalidDataException("Bad transform '" + text + "'.");
            return new Matrix(m[0], m[1], m[2], m[3], m[4], m[5]);
        }

        private static double Number(XElement element, string attribute, double fallback)
        {
            string text = (string)element.Attribute(attribute);
            return text == null ? fallback : double.Parse(text, CultureInfo.InvariantCulture);
        }

        private static XElement Load(Dictionary<string, ZipArchiveEntry> parts, string partName)
        {
            ZipArchiveEntry entry;
            if (!parts.TryGetValue(Uri.UnescapeDataString(partName), out entry))
                throw new InvalidDataException("The package has no part " + partName + ".");
            using (Stream part = entry.Open())
            {
                return XDocument.Load(part).Root;
            }
        }

        private static string Resolve(string basePart, string target)
        {
            if (string.IsNullOrEmpty(target))
                throw new InvalidDataException("A reference in " + basePart + " has no target.");
            return new Uri(new Uri("http://package" + basePart), target).AbsolutePath;
        }

        private readonly struct Matrix
        {
            public static readonly Matrix Identity = new Matrix(1, 0, 0, 1, 0, 0);

            private readonly double m11, m12, m21, m22, dx, dy;

            public Matrix(double m11, double m12, double m21, double m22, double dx, double dy)
            {
                this.m11 = m11;
                this.m12 = m12;
                this.m21 = m21;
                this.m22 = m22;
                this.dx = dx;
                this.dy = dy;
            }

            /// <summary>
            /// How much the transform enlarges lengths (the root of its area scale).
            /// </summary>
            public double Scale
            {
                get { return Math.Sqrt(Math.Abs(m11 * m22 - m12 * m21)); }
            }

            /// <summary>
            /// This transform followed by outer.
            /// </summary>
            public Matrix Then(Matrix outer)
            {
                return new Matrix(
                    m11 * outer.m11 + m12 * outer.m21, m11 * outer.m12 + m12 * outer.m22,
                    m21 * outer.m11 + m22 * outer.m21, m21 * outer.m12 + m22 * outer.m22,
                    dx * outer.m11 + dy * outer.m21 + outer.dx, dx * outer.m12 + dy * outer.m22 + outer.dy);
            }

            public void Apply(double x, double y, out double resultX, out double resultY)
            {
                resultX = m11 * x + m21 * y + dx;
                resultY = m12 * x + m22 * y + dy;
            }
        }
    }

    internal class XpsPage
    {
        public double Width;
        public double Height;
        public readonly List<XpsTextRun> Runs = new List<XpsTextRun>();
    }

    internal class XpsTextRun
    {
        public string Text;
        public double X;
        public double Y;
        public double FontSize;
        public bool Bold;
    }
}
