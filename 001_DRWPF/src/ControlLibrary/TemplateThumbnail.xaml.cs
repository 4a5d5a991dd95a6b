/*
 * Recyclable thumbnail tile for a template file. Attaching shows the file's title and decodes its
 * icon bytes into an image. Detaching releases the icon stream and clears the title and file.
 * Clicking the link opens a preview window for the attached template.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ST.Web;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Interaction logic for TemplateThumbnail.xaml
    /// </summary>
    public partial class TemplateThumbnail : UserControl, IRecyclable<TemplateThumbnailFile>
    {
        TemplateThumbnailFile file;

        public TemplateThumbnailFile File
        {
            get
            {
                return file;
            }
        }

        public TemplateThumbnail()
        {
            InitializeComponent();
        }

        public void Attach_Override(TemplateThumbnailFile content)
        {
            this.file = content;
            this.textblock_TemplateName.Text = content.Title;
            // The stream is not disposed here: with BitmapImage's default cache option the image
            // may still read it later, so Detach_Override disposes it instead.
            MemoryStream ms = new MemoryStream(content.Icon);
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = ms;
            bitmapImage.EndInit();
            this.Image_Icon.Source = bitmapImage;
        }

        public void Detach_Override()
        {
            if (this.Image_Icon.Source != null)
            {
                (this.Image_Icon.Source as BitmapImage).StreamSource.Dispose();
            }
            this.textblock_TemplateName.Text = "";
            this.file = null;
        }

        private void hyperlinkButton1_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Reads the attached file, which is null after Detach_Override.
            ChildWindow cw = new TemplatePreviewWindow(file.TemplateID);
            ChildWindowHelper.Show(cw, "hyperlinkButton1_MouseDown");            
        }
    }
}
