/*
 * Code-behind for a user control that gathers a new stave's settings and returns them from GetInfo
 * as an Instruction_MakeStave. The clef combo box is hidden and disabled as soon as the control is
 * built. GetNameIsDefault turns placeholder text into an empty name.
 */
using DRWPF.SydeRio;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace DRWPF.ControlLibrary
{
    /// <summary>
    /// Interaction logic for NewDocumentWindow_Item.xaml
    /// </summary>
    public partial class NewDocumentWindow_Item : UserControl
    {
        public NewDocumentWindow_Item()
        {
            InitializeComponent();
            comboBox_Clef.Visibility = Visibility.Hidden;
            comboBox_Clef.IsEnabled = false;
        }

        public Instruction_MakeStave GetInfo()
        {
            // While the text box still shows the placeholder, the name is sent as empty.
            string name = GetNameIsDefault() ? "" : Textbox_ItemName.Text;

            // NoVoices needs a selected ComboBoxItem whose content reads as an invariant-culture
            // integer.
            return new Instruction_MakeStave
            {
                Name = name,
                NoVoices = int.Parse((
                    comboBox_NoVoices.SelectedItem as ComboBoxItem).Content.ToString(), CultureInfo.InvariantCulture),
            };
        }

        private bool GetNameIsDefault()
        {
            // This is an exact, case-sensitive match, so "<name>" counts as a real name.
            return Textbox_ItemName.Text.Equals("<Name>");
        }

        private void comboBox_Clef_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void Textbox_ItemName_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
    }
}
