/*
 * Shows the stored preview images of one template. Loading is asynchronous: the ID constructor or
 * Attach(long) shows a busy indicator and asks Session IO for the template, and the Cache_Template
 * overload of Attach then fills the title, author and tags and shows the first-page preview.
 * Clicking the image moves on to the next page type. Each image swap disposes the previous image's
 * stream, and closing the window disposes the last one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DRWPF.Data;
using System.Windows.Media.Imaging;
using System.IO;
using DRWPF.Templates;
using DRWPF.SydeRio;

namespace DRWPF.ControlLibrary
{
    public partial class TemplatePreviewWindow : ChildWindow, IDisposable
    {

        /// <summary>
        /// Set only by Attach(Cache_Template); page switching reads its preview bytes, so it must
        /// be loaded before the image is clicked.
        /// </summary>
        public Cache_Template t;
        public Template_PageType curTpt;

        public TemplatePreviewWindow()
        {
            InitializeComponent();
        }

        public TemplatePreviewWindow(long templateID)
        {
            InitializeComponent();
            Attach(templateID);
        }

        public void Attach(long templateID)
        {
            busyIndicator.Visibility = Visibility.Visible;
            // The completion callback is the Attach overload that takes a Cache_Template.
            Session.SessionCurrent.IO.GetTemplateAsync(templateID, Attach);
        }
        public void Attach(Data.Cache_Template templ)
        {
            // When no template arrives, the busy indicator stays visible and t keeps its earlier
            // value.
            if (templ == null)
            {
                ChildWindowHelper.ShowMessageWindow("Uh Oh...", "A problem has occurred. It is safe to continue, but you should save your work as soon as possible");
                return;
            }

            //just make sure
            busyIndicator.Visibility = Visibility.Hidden;

            t = templ;
            Title = t.TemplateName;

            //make author nice
            if (Session.SessionCurrent.IO.GetApplicationID() == templ.AuthorID)
                tb_author.Text = "Me";
            else if (templ.IsDeleteable == false || templ.AuthorID.Equals(Guid.Empty))
                tb_author.Text = "Built-in";
            else
                tb_author.Text = "Unknown";

            //make tags nice
            tb_tags.Text = (t.Tags.Any() ? GenMethods.Array2ConcatenatedString(t.Tags, ", ") : "This template has no tags");

            Attach(Template_PageType.FirstPage);
        }

        private void Attach(Template_PageType tpt)
        {
            curTpt = tpt;
            // The label comes from the enum's declared name.
            tb_pageType.Text = GenMethods.InsertSpacesBeforeCapitalsAndNumbers(tpt.ToDeclaredName()) + ":";

            byte[] img;
            switch (tpt)
            {
                case Template_PageType.FirstPage:
                    img = t.PreviewFirstPage;
                    break;
                case Template_PageType.EvenPages:
                    img = t.PreviewEvenPages;
                    break;
                case Template_PageType.OddPages:
                    img = t.PreviewOddPages;
                    break;
                // A page type other than these three returns before disposal, so the current image
                // and its stream are kept.
                default: return;
            }

            // The old stream is released before image.Source is replaced, because afterwards
            // nothing refers to it.
            DisposeImageSource();
            // The stream is left open because the BitmapImage keeps it as StreamSource;
            // DisposeImageSource closes it later.
            MemoryStream ms = new MemoryStream(img);
            BitmapImage b = new BitmapImage();
            b.BeginInit();
            b.StreamSource = ms;
            b.EndInit();
            image.Source = b;
        }

        public void Dispose()
        {
            DisposeImageSource();
        }

        private void DisposeImageSource()
        {
            // Only runs when an image is shown; the source is assumed to be the BitmapImage built
            // in Attach.
            if (image.Source != null)
                ((image.Source as BitmapImage)).StreamSource.Dispose();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Releases the last preview stream before the base close handling runs.
            Dispose();
            base.OnClosed(e);
        }

        private void image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            //iterate to next Template_PageType
            Template_PageType tpt = GenMethods.GetNextEnum(curTpt);
            // Steps to the enum value after curTpt; a value outside the three preview pages leaves
            // the image unchanged.
            Attach(tpt);
        }

        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

    }
}
