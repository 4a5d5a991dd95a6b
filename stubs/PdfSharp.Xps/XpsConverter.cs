// Stand-in for PdfSharp.Xps (the XPS to PDF converter of PDFsharp), holding only what this program
// calls. Rendering XPS is a renderer's work, so this is a plain stand-in: the PDF it gives has one
// blank page, of the same size, for each fixed page of the chosen document of the XPS package.
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PdfSharp.Xps
{
    public static class XpsConverter
    {
        private const string FixedRepresentation = "http://schemas.microsoft.com/xps/2005/06/fixedrepresentation";

        /// <summary>Converts the document at docIndex in the XPS package's document sequence.</summary>
        public static PdfDocument Convert(Stream xpsStream, int docIndex)
        {
            var pdf = new PdfDocument();
            using (Package package = Package.Open(xpsStream, FileMode.Open, FileAccess.Read))
            {
                Uri sequenceUri = PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), package.GetRelationshipsByType(FixedRepresentation).First().TargetUri);
                XElement documentReference = Load(package, sequenceUri).Elements().ElementAt(docIndex);
                Uri documentUri = PackUriHelper.ResolvePartUri(sequenceUri, new Uri((string)documentReference.Attribute("Source"), UriKind.Relative));
                foreach (XElement pageContent in Load(package, documentUri).Elements())
                {
                    XElement fixedPage = Load(package, PackUriHelper.ResolvePartUri(documentUri, new Uri((string)pageContent.Attribute("Source"), UriKind.Relative)));
                    PdfPage page = pdf.AddPage();
                    // XPS sizes are in 1/96 inch.
                    page.Width = XUnit.FromPresentation((double)fixedPage.Attribute("Width"));
                    page.Height = XUnit.FromPresentation((double)fixedPage.Attribute("Height"));
                }
            }
            return pdf;
        }

        private static XElement Load(Package package, Uri partUri)
        {
            using (Stream s = package.GetPart(partUri).GetStream(FileMode.Open, FileAccess.Read))
            {
                return XDocument.Load(s).Root;
            }
        }
    }
}
