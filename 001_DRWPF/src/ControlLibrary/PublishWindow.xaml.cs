/*
 * A publish-settings dialog that works on a deep copy of the document's publish settings and
 * writes it back only when the user saves or publishes. On load it fills the controls from that
 * copy, builds one row control per document section, and requests the saved template. A template
 * that arrives through LegalTemplateCallback enables the buttons and rebuilds the template field
 * text boxes. SaveSettings opens an undo state and registers this window as a safe action. It then
 * copies every control back into the copy, assigns it to the document and deregisters. Publishing
 * saves first, may ask for confirmation on warnings, then closes with a true result.
 */
using DRWPF.SydeRio;
using DRWPF.HighLevel;
using DRWPF.WCF;
using ST.Web;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.Primitives;

namespace DRWPF.ControlLibrary
{
	public partial class PublishWindow : ChildWindow, ISafeActionObject
	{
        /// <summary>
        /// Working copy of the document's publish settings; edits stay here until SaveSettings
        /// assigns it back, so cancelling discards them.
        /// </summary>
        Settings_Publish sp;
        /// <summary>
        /// Section row controls, kept in the same order as the children of stackpanel_Sections.
        /// </summary>
        List<PublishWindow_SectionItem> sectionItems;
        /// <summary>
        /// Set once the "Template Fields" heading is added, so later template loads do not add it
        /// again.
        /// </summary>
        public bool templateFieldsTitleAdded = false;
        public SafeActionList HeldInList { get; set; }

		public PublishWindow()
		{
			// Required to initialize variables
			InitializeComponent();
            LoadSettings();
        }
        protected override Button RegistedOKButton => PublishButton;
        /// <summary>
        /// Pressing the dialog's OK key runs the same code as clicking Publish, with null event
        /// arguments.
        /// </summary>
        protected override Action PressOKButtonAction => new Action(() => PublishButton_Click(PublishButton, null));

        TemplateThumbnailFile_Full _templateLoaded;
        public TemplateThumbnailFile_Full TemplateLoaded
        {
            get => _templateLoaded;
            // Each assignment re-runs the publish check and enables the change-template button
            // only when a template is present.
            set
            {
                _templateLoaded = value;
                CheckLegalToPublish();
                button_changeTemplate.IsEnabled = _templateLoaded != null;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings();
        }

        private void LoadSettings()
        {
            // The settings are cloned so that control changes cannot touch the live document
            // before saving.
            sp = Session.SessionCurrent.Doc.S.PublishSettings.DeepClone() as Settings_Publish;
            // Passes this window along with the saved template ID; LegalTemplateCallback is the
            // method here that accepts the resulting template or null.
            IOManager.GetLegalTemplate(sp.TemplateID, this);
            // Selects the item whose string Tag parses to the saved rule; First throws if no item
            // matches, and Enum.Parse throws on a tag that is not an enum name.
            comboBox_RepositionTemplateTitles.SelectedItem = ControlHelperMethods.Items_ComboBox(comboBox_RepositionTemplateTitles).
                First(a => sp.RepositionRule.Equals(Enum.Parse(typeof(RepositionTemplateTitles), a.Tag as string)));
            cb_stretchBars.IsChecked = sp.StretchBarWidths;
            comboBox_StretchLastRow.SelectedItem = ControlHelperMethods.Items_ComboBox(comboBox_StretchLastRow).
                First(a => sp.StretchBarWidths_LastRow.ToString().Equals(a.Tag));
            // One row per document section, so index i in sectionItems matches Doc.Sections[i]
            // when loading.
            sectionItems = Session.SessionCurrent.Doc.Sections.Select(a => new PublishWindow_SectionItem()).ToList();
            for (int i = 0; i < sectionItems.Count; i++)
            {
                sectionItems[i].LoadSettings(Session.SessionCurrent.Doc.Sections[i]);
                sectionItems[i].checkBox_IncludeSection.Unchecked += new RoutedEventHandler(checkBox_IncludeSection_Changed);
                sectionItems[i].checkBox_IncludeSection.Checked += new RoutedEventHandler(checkBox_IncludeSection_Changed);
                sectionItems[i].LocationMoved += PublishWindow_LocationMoved;
				stackpanel_Sections.Children.Add(sectionItems[i]);
            }
            // Runs the publish check once with the initial state; until a template arrives,
            // _templateLoaded is null and Publish and Save stay disabled.
            checkBox_IncludeSection_Changed(null, null);

            numericUpDown_PageNumber.Value = sp.StartAtPage;
            numericUpDown_MMRMin.Value = byte.MaxValue;
            numericUpDown_MMRMin.Value = sp.MinimumMMRLength;
            cb_convertToWholeNote.IsChecked = sp.ConvertEmptyBarsToSemiBreveRests;
            cb_simplifyRestGroupings.IsChecked = sp.SimplifyRestsInCompoundTimeSignatures;
            combo_connectBarlines.SelectedItem = ConnectBarlineOption_ToCBI(sp.ConnectBarlines);
            // A minimum length of 0 is how "off" is stored, matching the 0 written back in
            // SaveSettings.
            cb_mmr_allow.IsChecked = sp.MinimumMMRLength != 0;
            // Applies the checkbox state to the length controls' visibility and enabled state
            // straight away.
            cb_mmr_allow_CheckedChanged(null, null);
            cb_useRepeatBarMarks.IsChecked = sp.GenerateRepeatBarMarks;
            cb_repeatClefs.IsChecked = sp.ClefAndKeySigAtStartOfEachRow;
            cb_usePage_First.IsChecked = true;
            cb_usePage_Even.IsChecked = true;
            cb_usePage_Odd.IsChecked = true;
            combo_sharedMarks.SelectedValue = SharedMarksBarlineOption_ToCBI(sp.ShowSharedMarks);
            comboBox_StretchRowsVertically.SelectedValue = comboBox_StretchRowsVertically.Items_ComboBox_FirstByTag(sp.StretchRowsSpacing);
        }
        /// <summary>
        /// Checks All before the flag tests. Curly|Brace maps to bar_curlyAndBrace, Brace alone
        /// maps to bar_square, and every remaining value maps to bar_curly.
        /// </summary>
        private ComboBoxItem ConnectBarlineOption_ToCBI(ConnectBarlineOption c) 
            => c == ConnectBarlineOption.None ? bar_None : c == ConnectBarlineOption.All ? bar_All
             : c.HasFlag(ConnectBarlineOption.Curly) && c.HasFlag(ConnectBarlineOption.Brace) ? bar_curlyAndBrace
             : c == ConnectBarlineOption.Brace ? bar_square : bar_curly;

        /// <summary>
        /// Inverse of ConnectBarlineOption_ToCBI; an item matching none of the five falls back to
        /// None.
        /// </summary>
        private ConnectBarlineOption ConnectBarlineOption_FromCBI(ComboBoxItem s) 
            => s == bar_None ? ConnectBarlineOption.None : s == bar_All ? ConnectBarlineOption.All
            : s == bar_curly ? ConnectBarlineOption.Curly : s == bar_curlyAndBrace ? ConnectBarlineOption.Curly | ConnectBarlineOption.Brace
            : s == bar_square ? ConnectBarlineOption.Brace : ConnectBarlineOption.None;

        /// <summary>
        /// HasFlag(Curly | Brace) is true only when both bits are set; All is tested first, so it
        /// never reaches that branch.
        /// </summary>
        private ComboBoxItem SharedMarksBarlineOption_ToCBI(StaveGroup c)
            => c == StaveGroup.All ? sharedMark_All : c.HasFlag(StaveGroup.Curly | StaveGroup.Brace) ? sharedMark_curlyAndBrace
            : c == StaveGroup.Brace ? sharedMark_square : c == StaveGroup.TopOnly ? sharedMark_TopStave : sharedMark_curly;

        private StaveGroup SharedMarksBarlineOption_FromCBI(ComboBoxItem s)
            => s == sharedMark_All ? StaveGroup.All : s == sharedMark_TopStave ? StaveGroup.TopOnly
            : s == sharedMark_curly ? StaveGroup.Curly : s == sharedMark_curlyAndBrace ? StaveGroup.Curly | StaveGroup.Brace
            : s == sharedMark_square ? StaveGroup.Brace : StaveGroup.None;

		/// <summary>
		/// Moves a row in both the list and the panel. The insert index applies to the list after
		/// removal: with rows A,B,C and a move from 0 to 2, removal leaves B,C and the insert gives
		/// B,C,A. Every row's LocationInDoc is then renumbered 0..n-1.
		/// </summary>
		private void PublishWindow_LocationMoved(object sender, EventArgs_ChangedGeneric<int> e)
		{
            PublishWindow_SectionItem move = sectionItems[e.oldValue];
            sectionItems.RemoveAt(e.oldValue);
            sectionItems.Insert(e.newValue, move);
            stackpanel_Sections.Children.RemoveAt(e.oldValue);
            stackpanel_Sections.Children.Insert(e.newValue, move);
            for (int i = 0; i < sectionItems.Count; i++)
                sectionItems[i].LocationInDoc = i;
        }

        public void LegalTemplateCallback(TemplateThumbnailFile_Full legalTemplateValue)
        {
            // On null the previous template, if any, stays loaded; only the label and busy
            // indicator change.
            if (legalTemplateValue == null)
            {
                textBlock_templateName.Text = "No templates found";
                busyIndicator_templateLoading.Visibility = Visibility.Hidden;
                return;
            }
            TemplateLoaded = legalTemplateValue;
            textBlock_templateName.Text = TemplateLoaded.Title.ToString();
            busyIndicator_templateLoading.Visibility = Visibility.Hidden;
            // Removes the previous template's field labels and boxes, since both tags start with
            // "field"; ToArray prevents changing Children while enumerating it.
            foreach (FrameworkElement fe in autoGrid1.Children.Cast<FrameworkElement>().Where(a => a.Tag is string && (a.Tag as string).StartsWith("field")).ToArray())
                autoGrid1.Children.Remove(fe);
            if (!templateFieldsTitleAdded && legalTemplateValue.Fields.Any())
            {
                templateFieldsTitleAdded = true;
                AddTitle("Template Fields");
            }
            foreach (TupleMutable<string, string> field in legalTemplateValue.Fields)
            {
                TextBlock fieldLabel = new TextBlock() { Text = Translation.ConvertTemplateItemKeyToText(field.Item1), Tag = "field", HorizontalAlignment = HorizontalAlignment.Center };
                string curKey = field.Item1;
                TextBox fieldText = new TextBox() { Tag = "field" + curKey, HorizontalAlignment = HorizontalAlignment.Stretch };
                var LTB = sp.LabelText?.FirstOrDefault(a => a.Item1.Equals(curKey));
                // Precedence: saved non-blank text for this key, then empty if the saved template
                // is this same template, otherwise the template's own default, with null turned
                // into "".
                fieldText.Text = LTB != null && !string.IsNullOrWhiteSpace(LTB.Item2) ? LTB.Item2 : sp.TemplateID == legalTemplateValue.TemplateID ? "" : field.Item2 ?? "";
                autoGrid1.Children.Add(fieldLabel);
                autoGrid1.Children.Add(fieldText);
            }
        }

        private void AddTitle(string txt)
        {
            TextBlock newTextBlock = new TextBlock()
            {
                Text = txt,
                Style = Application.Current.Resources["Style_tb_subtitles"] as Style,

            };
            autoGrid1.Children.Add(newTextBlock);
            // Pads the title's row with NoColumns-1 empty canvases after the title.
            for (int i = 1; i < autoGrid1.NoColumns; i++)
            {
                Canvas c = new Canvas();
                autoGrid1.Children.Add(c);
            }
        }

        private void checkBox_IncludeSection_Changed(object sender, RoutedEventArgs e) => CheckLegalToPublish();
        private void CheckLegalToPublish()
        {
            // Publishing needs a loaded template and at least one included section; Save follows
            // the same rule.
            PublishButton.IsEnabled = _templateLoaded != null && (sectionItems.Any(a => a.checkBox_IncludeSection.IsChecked.Value));
            SaveButton.IsEnabled = PublishButton.IsEnabled;
        }
        private List<string> CheckLegalToPublish_Warnings()
        {
            List<string> ret = new List<string>();
            // Matches the key case-insensitively. The warning does not block publishing; it only
            // triggers the confirmation.
            TupleMutable<string, string> pageTmi = sp.LabelText.FirstOrDefault(a => a.Item1.Equals("Page", StringComparison.OrdinalIgnoreCase));
            if (pageTmi != null && !pageTmi.Item2.Contains('#'))
                ret.Add("The 'Page' field should contain a '#' character");

            return ret;
        }

        private void SaveSettings()
        {
            // The undo state and safe-action registration come before any change to the document's
            // settings, and deregistration comes last.
            UndoHelper.StartUndoState_HigherLevel_Document(SafeActionType.PublishSettings);
            Session.SessionCurrent.SafeActionHelper_Global.RegisterSafeAction(this, null, SafeActionType.PublishSettings);
            sp.RepositionRule = (RepositionTemplateTitles)Enum.Parse(typeof(RepositionTemplateTitles),
                (comboBox_RepositionTemplateTitles.SelectedItem as ComboBoxItem).Tag as string);
            sectionItems.ForEach(a => a.SaveSettings());
            // Fires the section event only if at least one row reports it was moved.
            if (sectionItems.Any(a => a.SectionMoved))
                Session.SessionCurrent.Doc.FireSectionAddedOrRemovedEvent();
            sp.TemplateID = (TemplateLoaded as TemplateThumbnailFile).TemplateID;
            sp.StretchBarWidths = cb_stretchBars.IsChecked == true;
            string tag = (comboBox_StretchLastRow.SelectedItem as ComboBoxItem).Tag as string;
            // An empty tag stores null; any other tag must parse as a bool, such as "True" or
            // "False".
            sp.StretchBarWidths_LastRow = tag.Equals("") ? null : (bool?)bool.Parse(tag);
            foreach (TextBox tb in autoGrid1.Children.OfType<TextBox>().Where(a => a.Tag is string && (a.Tag as string).StartsWith("field")))
            {
                // Rebuilds the key by dropping the first 5 characters, the length of the "field"
                // prefix; labels are TextBlocks, so OfType<TextBox> skips them.
                string key = new string((tb.Tag as string).SubArray_Ienum(5).ToArray<char>());
                // Writes the box text into the loaded template's own field list, which is then
                // stored as LabelText.
                TemplateLoaded.Fields.First(a => a.Item1.Equals(key)).Item2 = tb.Text;
            }
            sp.LabelText = _templateLoaded.Fields;
            sp.StartAtPage = (int)numericUpDown_PageNumber.Value_NonNull;
            sp.GenerateRepeatBarMarks = cb_useRepeatBarMarks.IsChecked.Value;
            // An unchecked box stores 0, which LoadSettings reads back as "off".
            sp.MinimumMMRLength = cb_mmr_allow.IsChecked == true ? (byte)numericUpDown_MMRMin.Value_NonNull : (byte)0;
            sp.ConvertEmptyBarsToSemiBreveRests = cb_convertToWholeNote.IsChecked == true;
            sp.SimplifyRestsInCompoundTimeSignatures = cb_simplifyRestGroupings.IsChecked == true;
            sp.ConnectBarlines = ConnectBarlineOption_FromCBI(combo_connectBarlines.SelectedItem as ComboBoxItem);
            sp.ClefAndKeySigAtStartOfEachRow = cb_repeatClefs.IsChecked == true;
            sp.ShowSharedMarks = SharedMarksBarlineOption_FromCBI(combo_sharedMarks.SelectedItem as ComboBoxItem);
            sp.StretchRowsSpacing = (PageType_Alt)(comboBox_StretchRowsVertically.SelectedItem as ComboBoxItem).Tag;
            Session.SessionCurrent.Doc.S.PublishSettings = sp;
            // Ignore_3 is set only around the deregistration call and cleared right after.
            Trace.Params.Ignore_3 = true;
            Session.SessionCurrent.SafeActionHelper_Global.DeRegisterSafeAction(this);
            Trace.Params.Ignore_3 = false;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
        private void PublishButton_Click(object sender, RoutedEventArgs e)
        {
            // Settings are saved before warnings are checked, so a declined confirmation still
            // leaves them saved.
            SaveSettings();
            List<string> warnings = CheckLegalToPublish_Warnings();
            if (warnings.Any())
            {
                // Confirmation message 16; the same ID is set on the window as msgID.
                var md = Messages.MessageDetails_Confirmation[(ushort)16];
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Warning:");
                foreach (string item in warnings)
                    sb.AppendLine(item);
                sb.AppendLine("Publish anyway?");
                md.Content = sb.ToString();
                ConfirmationWindow cw = new ConfirmationWindow(md) { msgID = 16 };
                cw.Show(new Action(() =>
                {
                    if (cw.DialogResult == true)
                        PublishButton_Step2();
                }));
                // Returns so that publishing waits for the confirmation callback, which proceeds
                // only on a true result.
                return;
            }
            PublishButton_Step2();
        }

        private void PublishButton_Step2()
        {
            // First picks the earliest section, in document order, that is marked
            // IncludeInPublication, and throws if none is.
            Session.SessionCurrent.Doc.Sections.First(a => a.IncludeInPublication).StartsOnNewPage = false;
            DialogResult = true;
        }

        private void button_changeTemplate_Click(object sender, RoutedEventArgs e)
        {
            TemplateBrowserWindow tpw = new TemplateBrowserWindow();
            // The browser is shown only if it initialised; on a true result the chosen template is
            // requested the same way as in LoadSettings.
            if (tpw.InitialisedOK)
                tpw.Show(() =>
                {
                    if (tpw.DialogResult == true)
                    {
                        IOManager.GetLegalTemplate(tpw.SelectedFile.TemplateID, this);
                    }
                });
        }

        private void cb_mmr_allow_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // A null or false IsChecked hides the length controls and disables the numeric box.
            Visibility s = cb_mmr_allow.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            sp_MMRLength.Visibility = s;
            tb_MMRLength.Visibility = s;
			numericUpDown_MMRMin.IsEnabled = cb_mmr_allow.IsChecked == true;
		}
	}
}
