using System;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;
using ST.HighLevel;
using DRWPF.SydeRio;
using PdfSharp.Pdf;
using PdfSharp.Xps;

namespace DRWPF.HighLevel
{
    /// <summary>
    /// A class that converts an XPSDocument to PNG or PDF.
    /// </summary>
    public static class XPSConverter
    {
        /// <summary>
        /// Convert the given XPS document (in the form of bytes) into PNG images
        /// for each of its pages, stored in a zip file.
        /// </summary>
        /// <param name="xpsDocAsBytes">An XPS Document held within a byte array.</param>
        /// <param name="writeTo">The filename to write the zip file to.</param>
        public static void XPSToPNGZip(byte[] xpsDocAsBytes, string writeTo)
        {
            using (MemoryStream memStream = new MemoryStream(xpsDocAsBytes))
            using (Package pkg = System.IO.Packaging.Package.Open(memStream))
            {
                // Each call gets a unique URI so repeated or overlapping conversions never
                // register the same key in PackageStore, which rejects duplicates.
                string inMemoryXPSURI = string.Format("memorystream://{0}.xps", Guid.NewGuid());
                Uri packageUri = new Uri(inMemoryXPSURI);

                // The package must be in PackageStore before the XpsDocument is built on this URI,
                // so that page parts can be resolved from memory.
                PackageStore.AddPackage(packageUri, pkg);

                using (XpsDocument xpsd = new XpsDocument(pkg, CompressionOption.NotCompressed, inMemoryXPSURI))
                {
                    FixedDocumentSequence fixedDocSequence = xpsd.GetFixedDocumentSequence();
                    XPSConverter.XPSToPNGZip(xpsd, writeTo);

                    // Unregistering lets the store release the package once this conversion is
                    // done.
                    PackageStore.RemovePackage(packageUri);

                    xpsd.Close();
                }
            }
        }

        /// <summary>
        /// Convert the given XPS document (in the form of a filename) into PNG images
        /// for each of its pages, stored in a zip file.
        /// </summary>
        /// <param name="xpsDocFileLocation">The location of the XPSDocument to convert.</param>
        /// <param name="writeTo">The filename to write the zip file to.</param>
        public static void XPSToPNGZip(string xpsDocFileLocation, string writeTo)
        {
            using (XpsDocument xpsd = new XpsDocument(xpsDocFileLocation, FileAccess.Read))
            {
                XPSConverter.XPSToPNGZip(xpsd, writeTo);
            }
        }

        /// <summary>
        /// Convert the given XPS document (a WPF XPSDocument object) into PNG images
        /// for each of its pages, stored in a zip file.
        /// </summary>
        /// <param name="xpsd">The XPSDocument to convert.</param>
        /// <param name="writeTo">The filename to write the zip file to.</param>
        public static void XPSToPNGZip(XpsDocument xpsd, string writeTo)
        {
            MemoryStream[] msArray = XPSConverter.XPSToPNG_MS(xpsd);

            try
            {
                using (ZipStorer zip = ZipStorer.Create(writeTo, ""))
                {
                    for (int i = 0; i < msArray.Length; i++)
                    {
                        string fileName = GeneralMethods.FileNumberToString(i, msArray.Length) + ".png";
                        // Encoding leaves the stream positioned at its end; without rewinding,
                        // AddStream would read nothing and write empty entries.
                        msArray[i].Position = 0;
                        // PNG data is already compressed, so the entries are stored rather than
                        // compressed a second time.
                        zip.AddStream(ZipStorer.Compression.Store, fileName, msArray[i], DateTime.Now);
                    }
                }
            }
            finally
            {
                //Make sure we clean up memory streams.
                try
                {
                    // Failures while disposing are ignored so they cannot hide an exception thrown
                    // while writing the zip.
                    msArray.ForEach(a => a.Dispose());
                }
                catch
                { 
                //ignore exceptions.
                }
            }
        }

        /// <summary>
        /// Convert the given XPS document (a WPF XPSDocument object) into PNG images
        /// for each of its pages, returning the result as an array of byte arrays.
        /// </summary>
        /// <param name="xpsd">The XPSDocument.</param>
        public static byte[][] XPSToPNG(XpsDocument xpsd)
        {
            //first get the raw memory streams
            MemoryStream[] msArray = XPSConverter.XPSToPNG_MS(xpsd);

            //now get the byte arrays
            var result = msArray.Select(a => a.ToArray()).ToArray();

            //finally dispose of the MemoryStreams and return.
            msArray.ForEach(a => a.Dispose());
            // The byte arrays are copies, so they stay valid after their streams are disposed.
            return result;
        }

        /// <summary>
        /// Convert the given XPS document (a WPF XPSDocument object) into PNG images
        /// for each of its pages, returning the result as an array of MemoryStreams.
        /// Disposing of the MemoryStreams is up to the caller of this method.
        /// </summary>
        /// <param name="xpsd">The XPSDocument.</param>
        public static MemoryStream[] XPSToPNG_MS(XpsDocument xpsd)
        {
            MemoryStream[] memStreams;

            // An empty document gives an empty array, and the zip then has no entries.
            DocumentPaginator paginator = xpsd.GetFixedDocumentSequence().DocumentPaginator;

            //first create some MemoryStreams to hold the resulting images
            memStreams = new MemoryStream[paginator.PageCount];

            for (int i = 0; i < paginator.PageCount; i++)
            {
                FrameworkElement elem = (FrameworkElement)paginator.GetPage(i).Visual;

                // At 96 DPI one device-independent unit is one pixel, so a page of 793.7 x 1122.5
                // units becomes a 793 x 1122 bitmap; fractions are truncated.
                RenderTargetBitmap bmp = new RenderTargetBitmap((int)elem.ActualWidth, (int)elem.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Default);
                bmp.Render(elem);

                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmp));
                memStreams[i] = new MemoryStream();
                encoder.Save(memStreams[i]);
            }

            // Each stream is left positioned at its end, so callers must rewind before reading.
            return memStreams;
        }

        /// <summary>
        /// Convert the specifed file to PDF and save at the given filename.
        /// </summary>
        /// <param name="xpsLocation">The file to load.</param>
        /// <param name="saveFileName">The filename for saving as a PDF.</param>
        public static void XPSToPDF(string xpsLocation, string saveFileName)
        {
            PdfDocument doc;
            using (FileStream fis = new FileStream(xpsLocation, FileMode.Open, FileAccess.Read))
            {
                // The source file is closed as soon as the conversion returns, before the output
                // file is opened.
                doc = XPSToPDF(fis);
            }
            using (FileStream fos = new FileStream(saveFileName, FileMode.Create))
            {
                doc.Save(fos);
            }
            doc.Dispose();
        }

        /// <summary>
        /// Converts an XPS document to PDF.
        /// </summary>
        /// <param name="serialisedXPSDoc">The serialied XPS Document in bytes.</param>
        public static PdfDocument XPSToPDF(byte[] serialisedXPSDoc)
        {
            try
            {
                using (MemoryStream s = new MemoryStream(serialisedXPSDoc))
                {
                    return XPSToPDF(s);
                }
            }
            catch
            {
                // Any failure, including invalid XPS data, gives null instead of an exception, so
                // callers must check the result.
                return null;
            }
        }

        /// <summary>
        /// Converts an XPS document to PDF.
        /// </summary>
        /// <param name="serialisedXPSDoc">The XPS Document - a stream holding its contents.</param>
        public static PdfDocument XPSToPDF(Stream serialisedXPSDoc)
        {
            // The stream must be seekable. It is rewound so a stream that was just written or
            // partly read still converts from its start.
            serialisedXPSDoc.Position = 0;

            //now convert to PDF
            PdfDocument doc = XpsConverter.Convert(serialisedXPSDoc, 0);
            doc.Version = 17; //17 is the value for 1.7, 16 is the value for 1.6.

            return doc;
        }
    } //XPSConverter
} //namespace
