/*
 * Presents a dialog for editing one voice's notation and MIDI options held in a VoiceSettingsFile.
 * The constructor fills the instrument and channel lists. Attach then copies the settings into the
 * controls and, on its first call, appends a label, a placement combo box and a keep-off-stave
 * check box to autoGrid_vs for each mark type. OKButton_Click reads every control back into the
 * settings object, walking the mark rows in triples. The two revert buttons build fresh default
 * settings and run Attach again, while PickPercussion keeps the channel and instrument lists
 * consistent, guarded by the suppressMidiChanges flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using DRWPF.SydeRio;
using DRWPF.Sound;
using XCT = Xceed.Wpf.Toolkit;

namespace DRWPF.ControlLibrary
{
    public partial class VoiceOptionsWindow : DRWPF.ControlLibrary.ChildWindow
    {
        /// <summary>
        /// Object the dialog edits. Attach replaces it, so after a revert OK writes into the
        /// freshly built VoiceSettingsFile rather than into the one passed to the constructor.
        /// </summary>
        public VoiceSettingsFile settings;
        /// <summary>
        /// These items are compared by reference. The percussion channel item is captured while the
        /// channel list is built, and the two fixed instrument items both carry an int Tag of 0, so
        /// lookups by tag must exclude them.
        /// </summary>
        ComboBoxItem cbi_channel_percussion,
            cbi_instrument_percussion = new ComboBoxItem { Content = GMpercussion, Tag = 0 },
            cbi_instrument_none = new ComboBoxItem { Content = "No Instrument", Tag = 0 };
        /// <summary>
        /// Starts true so that selection events raised while the constructor and the first Attach
        /// fill the lists do not reach PickPercussion. PickPercussion also sets it while changing
        /// selections itself, which prevents recursion.
        /// </summary>
        bool suppressMidiChanges = true;
        protected override Button RegistedOKButton { get { return this.OKButton; } }
        /// <summary>
        /// Lets the base window run the same handler as a click, passing null event arguments,
        /// which OKButton_Click does not read.
        /// </summary>
        protected override Action PressOKButtonAction { get { return () => OKButton_Click(OKButton, null); } }
        /// <summary>
        /// Count of fixed children of autoGrid_vs that come before the generated mark rows.
        /// DeleteMarkPlacementControls and the OK loop both depend on this matching the layout.
        /// </summary>
        private int IndexOfFirstMarkPlacement { get { return 21; } }
        const string GMpercussion = "Percussion";

        #region Constructor, Initializer Methods, Reverters
        public VoiceOptionsWindow(VoiceSettingsFile vsf)
            : base()
        {
            InitializeComponent();
            ToolTipService.SetToolTip(cbi_instrument_none, "No instrument information is sent to MIDI out");

            // Instrument list order is No Instrument, Percussion, a separator, then the General
            // MIDI instruments with a separator after each group.
            comboBox_Instrument.Items.Add(cbi_instrument_none);
            comboBox_Instrument.Items.Add(cbi_instrument_percussion);
            comboBox_Instrument.Items.Add(new Separator());
            var arrVals = Enum.GetValues(typeof(DRWPF.Sound.GeneralMidiInstrument));
            for (int i = 0; i < arrVals.Length; i++)
            {
                var val = (GeneralMidiInstrument)arrVals.GetValue(i);
                // PercussiveDrumKit is skipped at its place in enum order and added back below, at
                // the group break found at array index 15.
                if (val == GeneralMidiInstrument.PercussiveDrumKit)
                    continue;
                // The enum name becomes the display label, and the enum value is kept in Tag so it
                // can be read back.
                string name = DRWPF.SydeRio.GenMethods.InsertSpacesBeforeCapitalsAndNumbers(val.ToString());
                comboBox_Instrument.Items.Add(new ComboBoxItem { Content = name, Tag = val });
                // No separator follows the final enum value, so the list does not end with one.
                if (i != arrVals.Length - 1 && val.LastOfGroupType())
                {
                   if (i == 15)
                    {
                        // add missing menu item
                        name = DRWPF.SydeRio.GenMethods.InsertSpacesBeforeCapitalsAndNumbers(GeneralMidiInstrument.PercussiveDrumKit.ToString());
                        comboBox_Instrument.Items.Add(new ComboBoxItem { Content = name, Tag = GeneralMidiInstrument.PercussiveDrumKit });
                    }

                    comboBox_Instrument.Items.Add(new Separator());
                }
            }

            // Channels are stored as byte tags 0–15 but shown as 1–16. Tag 9 is displayed as 10
            // and kept as the percussion channel item.
            for (byte i = 0 ; i <= 15; i++)
            {
                ComboBoxItem item = new ComboBoxItem();
                if (i == 9)
                {
                    item.Content = (i + 1).ToString() + " (percussion)";
                    cbi_channel_percussion = item;
                }
                else
                    item.Content = i + 1;
                item.Tag = i;
                comboBox_MidiChannel.Items.Add(item);
            }

            Attach(vsf);
        }

        private void Attach(VoiceSettingsFile vsf)
        {
            // Null only on the call from the constructor. On later calls from the revert buttons
            // the mark rows already exist, so they are updated instead of added again.
            bool initialized = settings != null;

            this.settings = vsf;

            // Combo boxes defined in the XAML hold string tags, so each setting is matched through
            // its ToString text. A null stem direction is matched by the literal tag "null".
            this.comboBox_StemDirection.SelectedItem = this.comboBox_StemDirection.Items_ComboBox_FirstByTag(settings.stemDirection == null ? "null" : settings.stemDirection.ToString());
            this.comboBox_FermataSD.SelectedItem = this.comboBox_FermataSD.Items_ComboBox_FirstByTag(settings.FermataSD.ToString());
            this.comboBox_TupletBracketPlacement.SelectedItem = this.comboBox_TupletBracketPlacement.Items_ComboBox_FirstByTag(settings.TupletsRelativeToStave.ToString());
            this.comboBox_CrescendoPlacement.SelectedItem = this.comboBox_CrescendoPlacement.Items_ComboBox_FirstByTag(settings.CrescendoSD.ToString());
            this.comboBox_TupletBracket_Grace.SelectedItem = this.comboBox_TupletBracket_Grace.Items_ComboBox_FirstByTag(settings.TupletBracketsRangeOverGracenotes.ToString());
            // First throws if MidiChannel is outside 0–15, because only those sixteen tags exist.
            comboBox_MidiChannel.SelectedItem = comboBox_MidiChannel.Items_ComboBox().First(a => (byte)a.Tag == settings.MidiChannel);
            // Channel 9 forces the Percussion item regardless of SendMidiInstrumentInfo. Otherwise
            // the stored instrument is selected, skipping the two fixed items because their Tag of
            // 0 could match an instrument value of 0.
            if (settings.MidiChannel == 9)
                comboBox_Instrument.SelectedItem = cbi_instrument_percussion;
            else if (settings.SendMidiInstrumentInfo)
                comboBox_Instrument.SelectedItem = comboBox_Instrument.Items_ComboBox().First(a => (GeneralMidiInstrument)a.Tag == settings.MidiInstrument &&
                    a != cbi_instrument_none && a != cbi_instrument_percussion);
            else
                comboBox_Instrument.SelectedItem = cbi_instrument_none;
            num_transpose.Value = settings.MidiTranspose;
            // Enables PickPercussion and runs it once so the loaded channel and instrument agree.
            // With MidiChannel 9, for example, this also resets the transpose just loaded to 0.
            suppressMidiChanges = false;
            comboBox_MidiChannel_SelectionChanged(null, null);

            checkbox_forceSplit.IsChecked = vsf.Tuplets_SplitByDefault;
            checkbox_hideStems.IsChecked = vsf.HideStemsAndStandardTails;
            cb_AllowBarNumbers.IsChecked = vsf.AllowBarNumbers;

            foreach (var cur in vsf.MarkAADs)
            {
                // for reverting voice settings
                if (initialized)
                {
                    // Finds the row through the TextBlock whose Tag is this mark type, then takes
                    // the first ComboBox and first CheckBox after it. These belong to the same row
                    // because every row is added as label, combo box, check box.
                    int index = autoGrid_vs.Children.OfType<FrameworkElement>().IndexOf(a => cur.Key.Equals(a.Tag));
                    ((autoGrid_vs.Children.OfType<FrameworkElement>().Skip(index).First(a => a is ComboBox)) as ComboBox)
                        .SelectItem_FirstByTag(cur.Value);
                    ((autoGrid_vs.Children.OfType<FrameworkElement>().Skip(index).First(a => a is CheckBox)) as CheckBox)
                        .IsChecked = this.settings.Mark_KeepOffStave.First(a => a.Key == cur.Key).Value;
                    continue;
                }

                // Each mark gets three consecutive children in this order, and OKButton_Click
                // reads them back at offsets 0, 1 and 2 from the row start.
                TextBlock tb = new TextBlock
                {
                    Text = cur.Key.ToHumanReadableName(),
                    Tag = cur.Key
                };
                ComboBox cb = new ComboBox();
                cb.Items.Add(new ComboBoxItem { Content = "Note End", Tag = ArrangeDirection_Mark.AnchorAtNoteStart });
                cb.Items.Add(new ComboBoxItem { Content = "Stem End", Tag = ArrangeDirection_Mark.AnchorAtStemEnd });
                cb.Items.Add(new ComboBoxItem { Content = "Above Note", Tag = ArrangeDirection_Mark.NoteNormalDirection });
                cb.Items.Add(new ComboBoxItem { Content = "Below Note", Tag = ArrangeDirection_Mark.NoteReversedDirection });
                // First throws if the stored direction is not one of the four tags listed above.
                cb.SelectedItem = cb.Items_ComboBox().First(a => a.Tag.Equals(cur.Value));
                // The keep-off-stave value is looked up by mark type in the separate
                // Mark_KeepOffStave array, and First throws if that key is absent there.
                CheckBox ch = new CheckBox { IsChecked = vsf.Mark_KeepOffStave.First(a => a.Key == cur.Key).Value, HorizontalAlignment = HorizontalAlignment.Center };

                autoGrid_vs.Children.Add(tb);
                autoGrid_vs.Children.Add(cb);
                autoGrid_vs.Children.Add(ch);
            }
        }

        private void DeleteMarkPlacementControls()
        {
            // ToArray materialises the leading children before Clear, since Take is evaluated
            // lazily over the collection being emptied. Only the mark rows after
            // IndexOfFirstMarkPlacement are dropped.
            var children = autoGrid_vs.Children.Cast<UIElement>().Take(IndexOfFirstMarkPlacement).ToArray();
            autoGrid_vs.Children.Clear();
            foreach (var e in children)
                autoGrid_vs.Children.Add(e);
        }
        #endregion

        #region Events
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Reads each XAML combo box's string Tag back into its setting. Enum.Parse and
            // bool.Parse throw if a tag is not a valid name, and the "null" tag restores a null
            // stem direction.
            if (((comboBox_StemDirection.SelectedItem as ComboBoxItem).Tag as string).Equals("null"))
                settings.stemDirection = null;
            else settings.stemDirection = (StemDirection)Enum.Parse(typeof(StemDirection), (comboBox_StemDirection.SelectedItem as ComboBoxItem).Tag as string);
            settings.FermataSD = (StemDirection)Enum.Parse(typeof(StemDirection), (comboBox_FermataSD.SelectedItem as ComboBoxItem).Tag as string);
            settings.TupletsRelativeToStave = (AboveBelowAuto)Enum.Parse(typeof(AboveBelowAuto), (comboBox_TupletBracketPlacement.SelectedItem as ComboBoxItem).Tag as string);
            settings.CrescendoSD = (StemDirection)Enum.Parse(typeof(StemDirection), (comboBox_CrescendoPlacement.SelectedItem as ComboBoxItem).Tag as string);
            settings.TupletBracketsRangeOverGracenotes = bool.Parse((comboBox_TupletBracket_Grace.SelectedItem as ComboBoxItem).Tag as string);
            // Tag unboxes directly to byte because the channel items were given byte tags in the
            // constructor.
            settings.MidiChannel = (byte)(comboBox_MidiChannel.SelectedItem as ComboBoxItem).Tag;
            // Any selection other than No Instrument turns instrument sending on. When sending is
            // off, the instrument falls back to AcousticGrandPiano.
            settings.SendMidiInstrumentInfo = comboBox_Instrument.SelectedItem != cbi_instrument_none;
            if (settings.SendMidiInstrumentInfo)
                settings.MidiInstrument = (GeneralMidiInstrument)(comboBox_Instrument.SelectedItem as ComboBoxItem).Tag;
            else settings.MidiInstrument = GeneralMidiInstrument.AcousticGrandPiano;

            // records here are KeyValuePair where they are stored, with their MarkType as key and Arrange Direction in Value
            for (int i = IndexOfFirstMarkPlacement; i < autoGrid_vs.Children.Count; i += 3)
            {
                // Steps through the mark rows three children at a time from
                // IndexOfFirstMarkPlacement. Child i is the label carrying the MarkType, i + 1 the
                // placement combo box and i + 2 the check box. With two marks, for example, i
                // takes the values 21 and 24.
                MarkType key = (MarkType)((autoGrid_vs.Children[i] as TextBlock).Tag);
                int index = settings.Mark_KeepOffStave.IndexOf(a => a.Key == key);
                // KeyValuePair is immutable, so the array entry is replaced with a new pair
                // holding the same key and the check box state.
                settings.Mark_KeepOffStave[index] = new KeyValuePair<MarkType, bool>(
                    settings.Mark_KeepOffStave[index].Key,
                    (autoGrid_vs.Children[i + 2] as CheckBox).IsChecked.Value);

                // assign
                index = settings.MarkAADs.IndexOf(a => a.Key == key);
                // The selected placement item's Tag is the ArrangeDirection_Mark value set when
                // the row was built.
                var arr = ((autoGrid_vs.Children[i + 1] as ComboBox).SelectedItem as ComboBoxItem).Tag;
                ArrangeDirection_Mark aad = (ArrangeDirection_Mark)arr;
                settings.MarkAADs[index] = new KeyValuePair<MarkType, ArrangeDirection_Mark>(
                    settings.Mark_KeepOffStave[index].Key,
                    aad);
            }

            // Comparing with true makes a null IsChecked count as false.
            settings.Tuplets_SplitByDefault = checkbox_forceSplit.IsChecked == true;
            settings.HideStemsAndStandardTails = checkbox_hideStems.IsChecked == true;
            settings.AllowBarNumbers = cb_AllowBarNumbers.IsChecked == true;
            settings.MidiTranspose = (sbyte)num_transpose.Value_NonNull;

            // Reports acceptance through DialogResult. The cancel handler below sets it to false
            // and writes nothing into settings.
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void Revert_NormButton_Click(object sender, RoutedEventArgs e)
        {
            byte channel;
            GeneralMidiInstrument? inst;
            // On the percussion channel, the loaded section is asked for a free channel and an
            // instrument for the normal defaults. Otherwise the current channel is kept and no
            // instrument is given.
            if (settings.MidiChannel == (byte)9)
            {
                Session.SessionCurrent.LoadedSection.GetFreeMidiChannel(out channel, out inst);
            }else
            {
                channel = settings.MidiChannel;
                inst = null;
            }
            VoiceSettings newVS = VoiceSettings.CreateNew(false, false, channel, inst);
            MusoSettings ss = MusoSettings.CreateNew();
            VoiceSettingsFile vsf = new VoiceSettingsFile(newVS, ss);
            // Attach rebinds the controls to the new object. Because settings is already set, the
            // existing mark rows are updated rather than duplicated.
            Attach(vsf);
        }

        private void Revert_DrumsButton_Click(object sender, RoutedEventArgs e)
        {
            // Builds defaults with the first CreateNew flag set, keeping the current channel, and
            // rebinds through Attach as above.
            VoiceSettings newVS = VoiceSettings.CreateNew(true, false, settings.MidiChannel, null);
            MusoSettings ss = MusoSettings.CreateNew();
            VoiceSettingsFile vsf = new VoiceSettingsFile(newVS, ss);
            Attach(vsf);
        }


        /// <summary>
        /// Each selection handler only reports whether its own list now shows the percussion item,
        /// and PickPercussion adjusts the other list.
        /// </summary>
        private void comboBox_MidiChannel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        { PickPercussion(comboBox_MidiChannel.SelectedItem == cbi_channel_percussion); }

        private void comboBox_Instrument_SelectionChanged(object sender, SelectionChangedEventArgs e)
        { PickPercussion(comboBox_Instrument.SelectedItem == cbi_instrument_percussion); }

        /// <summary>
        /// Choosing percussion in either list selects channel 10 (tag 9), the Percussion instrument
        /// and a transpose of 0. Choosing a non-percussion item clears the other list's percussion
        /// choice: the instrument drops to No Instrument (index 0) and the channel to the first
        /// channel (tag 0). For example, picking Percussion while on channel 3 moves the channel to
        /// 10, and then picking channel 1 resets the instrument to No Instrument.
        /// </summary>
        private void PickPercussion(bool perc)
        {
            if (suppressMidiChanges)
                return;
            // Set while changing selections here, because those assignments raise SelectionChanged
            // again.
            suppressMidiChanges = true;
            if (perc)
            {
                comboBox_MidiChannel.SelectedItem = cbi_channel_percussion;
                comboBox_Instrument.SelectedItem = cbi_instrument_percussion;
                num_transpose.Value = 0;
            }
            else
            {
                if (comboBox_Instrument.SelectedItem == cbi_instrument_percussion)
                    comboBox_Instrument.SelectedIndex = 0;
                if (comboBox_MidiChannel.SelectedItem == cbi_channel_percussion)
                    comboBox_MidiChannel.SelectedItem = comboBox_MidiChannel.Items[0];
            }
            suppressMidiChanges = false;
        }
        #endregion
    }
}
