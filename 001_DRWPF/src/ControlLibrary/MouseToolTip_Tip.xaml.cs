/*
 * Templated control that shows text beside arbitrary content in a box, both held by named parts of
 * the default style's template. Text and Content are kept in backing fields so they can be set
 * before the template exists. Each setter pushes its value into the template part once that part
 * has been found, and OnApplyTemplate copies both fields into the parts when it looks them up.
 */
using System.Windows;
using System.Windows.Controls;
namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Displays a nice box with text in it.
    /// </summary>
    [TemplatePart(Name = "contentPresenter1", Type = typeof(ContentPresenter))]
    [TemplatePart(Name = "textBlock1", Type = typeof(TextBlock))]
    public class MouseToolTip_Tip : Control
    {
        ContentPresenter contentPresenter1;
        TextBlock textBlock1;

        private string _text;
        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                // string.Copy throws ArgumentNullException for null, so Text cannot be set to
                // null.
                this._text = string.Copy(value);
                if (this.textBlock1 != null)
                    this.textBlock1.Text = this._text;
            }
        }

        private object _content;
        public object Content
        {
            get
            {
                return _content;
            }
            set
            {
                this._content = (object)value;
                if (this.contentPresenter1 != null)
                    this.contentPresenter1.Content = this._content;
            }
        }
        static MouseToolTip_Tip()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(MouseToolTip_Tip), new FrameworkPropertyMetadata(typeof(MouseToolTip_Tip)));
        }
        Point lastMousePosition = new Point(0d, 0d);
        public MouseToolTip_Tip()
        {
            this.DefaultStyleKey = typeof(MouseToolTip_Tip);
        }
        /// <summary>
        /// Called when the template is loaded.  This retrieves the text and content controls from the template and fills them.
        /// </summary>
        public override void OnApplyTemplate()
        {
            //Do this first
            base.OnApplyTemplate();
            // The template must contain a TextBlock named textBlock1 and a ContentPresenter named
            // contentPresenter1, otherwise the as cast yields null and the following assignment
            // throws.
            textBlock1 = GetTemplateChild("textBlock1") as TextBlock;
            textBlock1.Text = this._text;

            contentPresenter1 = GetTemplateChild("contentPresenter1") as ContentPresenter;
            contentPresenter1.Content = this.Content;
        }
    }
}
