/*
 * Renders the pages of a Document_Publish, or a given array of WPF elements, into an in-memory XPS
 * package. The result comes back as XPS bytes, PDF bytes, or whatever XPSConverter.XPSToPNG yields
 * for PNGZip. Draw first arranges every page control and reports progress from 0 to just under 90,
 * then hands the pages to ConvertToXPS. Both conversion paths register the package in PackageStore
 * under a fresh pack URI, lay each element out inside a temporary HwndSource, add it to a
 * FixedPage and write the FixedDocument. They close the XpsDocument before the PDF or XPS bytes
 * are taken from the stream.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using PdfSharp.Pdf;
using PdfSharp.Xps;
using PdfSharp.Pdf.IO;
using DRWPF.HighLevel;

namespace Publisher
{
    public class Drawer
    {
        Document_Publish dp;
        
        internal Drawer(Document_Publish doc) { this.dp = doc; }

        internal void SetupControls() { this.dp.ForEach_Page((a) => { Document_Page_Control dpc = new Document_Page_Control(a);  }); }

        internal void Draw(FileFormat format, Action<double> reportOnProgress, out byte[][] serialisedImages)
        {
            // arrange the pages
            for (int i = 0; i < this.dp.NoPages; i++)
            {
                // ElementAt walks the page sequence by index, so pages are arranged in the order
                // PagesIenum yields, which is the same order used for the XPS pages.
                Document_Page dpage = this.dp.PagesIenum.ElementAt(i).Value;
                dpage.Control.Arrange(new System.Windows.Rect(0d, 0d, dpage.Control.Width, dpage.Control.Height));
                // Progress is i / NoPages * 90, so 4 pages report 0, 22.5, 45 and 67.5; the value
                // 90 itself is never reported here.
                reportOnProgress(((double)i / (double)this.dp.NoPages) * 90d);
            }
            // convert the pages into XPS pages
            ConvertToXPS(format, dp.PagesIenum.Select((a) => { return a.Value; }).ToArray(), out serialisedImages);
        }

        static void ConvertToXPS(FileFormat format, Document_Page[] pages, out byte[][] serialisedFile)
        {
            // Stays null for any format other than PDF, XPS or PNGZip.
            serialisedFile = null;
            // Create the test XPS document on a memory stream.
            using (MemoryStream xpsStream = new MemoryStream())
            using (Package container = Package.Open(xpsStream, FileMode.Create, FileAccess.ReadWrite))
            {
                // Generate a unique file name each time, as the XPS document is not disposed
                Uri uri = new Uri(string.Format("pack://document{0}.xps", Guid.NewGuid()));
                // Registering the package lets the XpsDocument constructor below resolve it by
                // this URI; it is unregistered again once the document is closed.
                PackageStore.AddPackage(uri, container);

                FixedDocument doc = new FixedDocument();
                using (XpsDocument xpsDoc = new XpsDocument(container, CompressionOption.Normal, uri.AbsoluteUri))
                {
                    // write all the pages to an XPS file/memory stream
                    XpsDocumentWriter documentWriter = XpsDocument.CreateXpsDocumentWriter(xpsDoc);
                    for (int i = 0; i < pages.Length; i++)
                    {
                        Document_Page page = pages[i];
                        // Each page is drawn at a sixth of its canvas size, e.g. a 1200 by 1800
                        // canvas gives a 200 by 300 Viewbox, which scales the control to fit.
                        double desiredWidth = page.CanvasSize.Width / 6d;
                        double desiredHeight = page.CanvasSize.Height / 6d;
                        Viewbox box = new Viewbox { Width = desiredWidth, Height = desiredHeight};
                        box.Child = page.Control;
                        // The temporary HwndSource makes the Viewbox a root visual so Arrange can
                        // lay it out; it is disposed right after, leaving the box free to be added
                        // to the FixedPage.
                        using (var source = new HwndSource(new HwndSourceParameters()) { RootVisual = box })
                        { box.Arrange(new System.Windows.Rect(0d, 0d, desiredWidth, desiredHeight)); }
                        FixedPage xpsPage = new FixedPage();
                        xpsPage.Children.Add(box);
                        xpsPage.Width = desiredWidth;
                        xpsPage.Height = desiredHeight;
                        doc.Pages.Add(new PageContent { Child = xpsPage });
                    }
                    documentWriter.Write(doc);

                    // PNG conversion reads the open XpsDocument, so it has to run after Write and
                    // before Close.
                    if(format == FileFormat.PNGZip) { serialisedFile = XPSConverter.XPSToPNG(xpsDoc); }

                    // critical
                    xpsDoc.Close();
                }

                // dispose of the UI elements
                foreach (FixedPage fp in doc.Pages.Select((pageContent) => 
                { return pageContent.Child; }))
                { ((Viewbox)fp.Children[0]).Child = null; fp.Children.Clear(); }
                // Each page control has just been taken back out of its Viewbox, because a WPF
                // element can have only one visual parent. The package is then unregistered and
                // closed so the stream holds the finished XPS.
                PackageStore.RemovePackage(uri);
                container.Close();
                
                // force garbage collection
                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(
                    System.Windows.Threading.DispatcherPriority.SystemIdle, 
                    new System.Windows.Threading.DispatcherOperationCallback((object a)=> { return null; }), 
                    null);
                // The idle-priority dispatcher call returns only after queued work of higher
                // priority has run; two collections with a finalizer wait between them follow
                // before any PDF conversion.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();


                // PDF conversion reads the raw XPS bytes from xpsStream, which are complete only
                // after the package has been closed above.
                if (format == FileFormat.PDF)
                    using (PdfDocument pdf = XPSConverter.XPSToPDF(xpsStream))
                    using (MemoryStream pdfStream = new MemoryStream())
                    {
                        pdf.Save(pdfStream, false);
                        serialisedFile = new byte[1][];
                        serialisedFile[0] = pdfStream.ToArray();
                    }
                else if (format == FileFormat.XPS)
                {
                    serialisedFile = new byte[1][];
                    serialisedFile[0] = xpsStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Serialises arbitrary WPF elements as pages at their natural size, without the sixfold
        /// scaling. It returns one byte array for PDF or XPS, the XPSToPNG result for PNGZip, and
        /// null otherwise.
        /// </summary>
        public static byte[][] DrawControls(System.Windows.FrameworkElement[] pages, FileFormat format)
        {
            byte[][] serialisedFile = null;
            // Create the test XPS document on a memory stream.
            using (MemoryStream xpsStream = new MemoryStream())
            using (Package container = Package.Open(xpsStream, FileMode.Create, FileAccess.ReadWrite))
            {
                // Generate a unique file name each time, as the XPS document is not disposed
                Uri uri = new Uri(string.Format("pack://document{0}.xps", Guid.NewGuid()));
                PackageStore.AddPackage(uri, container);

                FixedDocument doc = new FixedDocument();
                using (XpsDocument xpsDoc = new XpsDocument(container, CompressionOption.Normal, uri.AbsoluteUri))
                {
                    // write all the pages to an XPS file/memory stream
                    XpsDocumentWriter documentWriter = XpsDocument.CreateXpsDocumentWriter(xpsDoc);
                    for (int i = 0; i < pages.Length; i++)
                    {        
                        System.Windows.FrameworkElement page = pages[i];
                        // Measuring with unbounded space makes DesiredSize the element's natural
                        // size, so a 300 by 200 element is arranged and paged at 300 by 200.
                        page.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                        using (var source = new HwndSource(new HwndSourceParameters()) { RootVisual = page })
                        { page.Arrange(new System.Windows.Rect(0d, 0d, page.DesiredSize.Width, page.DesiredSize.Height)); }
                        FixedPage xpsPage = new FixedPage();
                        xpsPage.Children.Add(page);
                        xpsPage.Width = page.ActualWidth;
                        xpsPage.Height = page.ActualHeight;
                        doc.Pages.Add(new PageContent { Child = xpsPage });
                    }
                    documentWriter.Write(doc);

                    if (format == FileFormat.PNGZip) { serialisedFile = XPSConverter.XPSToPNG(xpsDoc); }

                    // critical
                    xpsDoc.Close();
                }
                // Unlike ConvertToXPS, the elements stay inside their FixedPages and no forced
                // collection follows.
                PackageStore.RemovePackage(uri);
                container.Close();


                if (format == FileFormat.PDF)
                    using (PdfDocument pdf = XPSConverter.XPSToPDF(xpsStream))
                    using (MemoryStream pdfStream = new MemoryStream())
                    {
                        pdf.Save(pdfStream, false);
                        serialisedFile = new byte[1][];
                        serialisedFile[0] = pdfStream.ToArray();
                    }
                else if (format == FileFormat.XPS)
                {
                    serialisedFile = new byte[1][];
                    serialisedFile[0] = xpsStream.ToArray();
                }
            }
            return serialisedFile;
        }
    }
}
