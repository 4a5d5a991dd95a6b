/*
 * Each template method loads the XML into a Publisher that is disposed when the method ends, fills
 * the label fields with readable text taken from their keys, and publishes the
 * TemplatePreviewMusic resource in PNGZip format. Full previews overwrite every field except Page,
 * while icons fill only blank fields and can be scaled first. The font sheet lays out one panel
 * per font in Font_SL's bundled list plus a final Times New Roman page. It then compares the text
 * bounds predicted from FormattedText with what WPF measures, and throws when they disagree.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Documents;
using System.Linq;
using System.Globalization;
using DRWPF.SydeRio;
using DRWPF.Templates;
using DRWPF.ControlLibrary;
using DRWPF.HighLevel;
using DRWPF.WCF;

namespace Publisher.GeneratePreview
{
    /// <summary>
    /// Builds PNG preview pages and icons (what the template viewers show) and XPS per-font test
    /// sheets from template XML.
    /// </summary>
    public class PreviewGenerator
    {
        public byte[][] GeneratePreview(string templateXML, Action<double> progCallback)
        {
            byte[][] generatedFiles;

            using (Publisher publisher = new(templateXML, progCallback, RegisteredManagers.GetErrorLogger()))
            {
                var publHolder = new Settings_Publish(1);

                var labelText = publisher.LoadedTemplate.GetAllFields();
                foreach (var kvpair in labelText)
                {
                    // The Page field keeps its own value. Every other field shows its key as text,
                    // so a key such as Song_Title appears as Song Title.
                    if (kvpair.Item1.Equals("Page")) continue;
                    kvpair.Item2 = Translation.ConvertTemplateItemKeyToText(kvpair.Item1);
                }
                publHolder.LabelText = labelText;

                // The first out result is discarded; only the generated files are returned.
                publisher.Publish(Resource1.TemplatePreviewMusic, publHolder, 3, 3, true, FileFormat.PNGZip, out _, out generatedFiles);
            }

            return generatedFiles;
        }

        /// <summary>
        /// Generates an icon from a template XML in the form of a byte array.
        /// iconSize means that the resulting image will have a maximum length of 200 px.
        /// If any fields are empty, the corresponding key will be used in its text form.
        /// </summary>
        public byte[] GenerateIcon(string templateXML, bool iconSize, Action<double> updateProg = null)
        {
            using Publisher publisher = new(templateXML, updateProg, RegisteredManagers.GetErrorLogger());
            if(iconSize)
                publisher.LoadedTemplate.ScaleSoLongestSideOfFirstPageIs(200, 1);  //If there are multiple pages, the first one should still be the one used for the icon.

            var publHolder = new Settings_Publish(1);

            var labelText = publisher.LoadedTemplate.GetAllFields();
            // Unlike GeneratePreview, fields that already have text keep it; only null, empty or
            // whitespace values are replaced by their key text.
            foreach (var kvpair in labelText)
                if(string.IsNullOrWhiteSpace(kvpair.Item2))
                    kvpair.Item2 = Translation.ConvertTemplateItemKeyToText(kvpair.Item1);
            publHolder.LabelText = labelText;

            publisher.Publish(Resource1.TemplatePreviewMusic, publHolder, 1, 1, false, FileFormat.PNGZip, out _, out var iconResults);

            return iconResults?[0]; //Just one page should have been generated.
        }

        public byte[][] GenerateFontPreview()
        {
            // There is one slot per bundled font plus one extra, which the loop fills with Times
            // New Roman at the last index.
            var allPages = new FrameworkElement[Font_SL.FontList_ComesWithPritezo.Length + 1];
            // The test string joins plain letters, a digit run through ConvertToFancyNumbers, and
            // three special characters taken after skipping the first one.
            var testingString = "fgM" + TextMarkControl.ConvertToFancyNumbers("8") + new string(TextMarkControl.GetSpecialChars().Skip(1).Take(3).ToArray()) + "Öf";
            for (int i = 0; i < allPages.Length; i++)
            {
                string curFont;
                if (i == allPages.Length - 1)
                    curFont = "Times New Roman";
                else
                    curFont = Font_SL.FontList_ComesWithPritezo[i].Source;

                GenerateFontPreview_Sub(allPages, testingString, i, curFont);
            }

            return Drawer.DrawControls(allPages, FileFormat.XPS);
        }

        private static void GenerateFontPreview_Sub(FrameworkElement[] allPages, string testingString, int i, string curFont)
        {
            var curFontObj = new Font_SL(curFont, FontStyles.Italic, FontWeights.Bold, 72);
            var textControl = new TextMarkControl()
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            textControl.Testing_OverrideFont = curFontObj;
            textControl.Testing_OverrideText = testingString;
            var typeface = DrawingParamsHolder_Control.GetTypefaceAndFontSize_Sub(curFontObj);

            var ftTxt = new FormattedText(testingString, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, curFontObj.Size, new SolidColorBrush());
            // The line height is the font's maximum line height scaled by the font size of 72 set
            // above.
            ftTxt.LineHeight = curFontObj.GetMaxLineHeight() * curFontObj.Size;

            var textBounds = DrawingParamsHolder_Control.GetTextAOI_ExternalTestingOnly(ftTxt, true, curFontObj.Size);
            var whiteSpaceRect = textBounds.AOI;
            var goodGuideLines = textBounds.Bounds;

            var r = new Rectangle()
            {
                Stroke = new SolidColorBrush(Colors.Red),
                StrokeThickness = 1,
                Width = whiteSpaceRect.Width,
                Height = whiteSpaceRect.Height,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            Grid noSpacer = new();
            noSpacer.Children.Add(r);
            noSpacer.Children.Add(textControl);
            // The red outline is offset by the predicted whitespace, so it marks the predicted
            // text region over the text control, which stays at the grid's origin.
            r.Margin = new Thickness(textBounds.WhiteSpaceLeft, textBounds.WhiteSpaceTop, 0, 0);
            textControl.Margin = new Thickness(0, 0, 0, 0);

            // Pulls the grid up by the top whitespace when that is positive, and left only when
            // the left whitespace is negative. With WhiteSpaceLeft 3 and WhiteSpaceTop 12, the
            // margin is (0, -12, 0, 0).
            noSpacer.Margin = new Thickness(-Math.Min(r.Margin.Left, textControl.Margin.Left), -Math.Max(r.Margin.Top, textControl.Margin.Top), 0, 0);

            var textBlock = new TextBlock();

            textBlock.FontSize = 40;
            textBlock.FontFamily = new FontFamily("Arial");
            textBlock.Text = curFont;

            var panel = new StackPanel();
            panel.Children.Add(textBlock);
            panel.Children.Add(noSpacer);
            // Measuring with infinite space lets the text control report its natural size, which
            // the check below compares with the predicted bounds.
            panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // A width differing by 1 or more, or a height differing by more than 1, stops the
            // whole sheet.
            if (Math.Abs(textControl.DesiredSize.Width - goodGuideLines.Width) >= 1 || Math.Abs(textControl.DesiredSize.Height - goodGuideLines.Height) > 1)
                throw new Exception("Discrepancy between predicted control size and desired control size for font " + curFontObj.ToString());

            textControl.Width = textControl.DesiredSize.Width;
            textControl.Height = textControl.DesiredSize.Height;

            allPages[i] = panel;
        }
    }
}
