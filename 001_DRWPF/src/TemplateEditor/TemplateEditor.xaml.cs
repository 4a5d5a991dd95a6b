/*
 * Code-behind partial class for a WPF UserControl whose markup routes button, list, numeric and
 * text events to the handlers below by name. IComponentConnector is the interface that WPF's
 * generated code uses to hook those named elements and events to this class. The control reports
 * outward through two events, RequestSave carrying a String and RequestLoad carrying a long.
 */
using DRWPF.SydeRio;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace DRWPF.TemplateEditor
{
    public partial class TemplateEditor : UserControl, IComponentConnector
    {
        /// <summary>
        /// Raising this event with no subscribers throws NullReferenceException unless it is
        /// invoked with a null check such as RequestSave?.Invoke; subscribers read the String from
        /// the EventArgs_Generic payload.
        /// </summary>
        public event EventHandler<EventArgs_Generic<String>> RequestSave;
        /// <summary>
        /// Follows the same pattern as RequestSave, but its payload is a long rather than a String.
        /// </summary>
        public event EventHandler<EventArgs_Generic<long>> RequestLoad;

        /// <summary>
        /// The bold, italics and underline handlers share one RoutedEventArgs signature, so a
        /// single toggle's Checked and Unchecked events can both point at the same method.
        /// </summary>
        private void button_Bold_CheckedChanged(object sender, RoutedEventArgs e)
        {
        }

        private void button_Italics_CheckedChanged(object sender, RoutedEventArgs e)
        {
        }

        private void button_Underline_CheckedChanged(object sender, RoutedEventArgs e)
        {
        }

        private void button_CentreXMargin_Click(object sender, RoutedEventArgs e)
        {
        }

        private void button_CentreXPage_Click(object sender, RoutedEventArgs e)
        {
        }

        private void listBox_Fonts_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// The X and Y handlers take RoutedPropertyChangedEventArgs&lt;object&gt;, so e.OldValue
        /// and e.NewValue arrive boxed and must be cast before use.
        /// </summary>
        private void numericUpDown_LabelX_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
        }

        private void numericUpDown_LabelY_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
        }

        private void button_CheckTemplate_Click(object sender, RoutedEventArgs e)
        {
        }

        private void buttonNew_Click(object sender, RoutedEventArgs e)
        {
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
        }

        private void buttonLoad_Click(object sender, RoutedEventArgs e)
        {
        }

        private void button_deleteLabel_Click(object sender, RoutedEventArgs e)
        {
        }

        private void button1_addLabel_Click(object sender, RoutedEventArgs e)
        {
        }

        private void comboBox_LabelNames_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void combo_PaperSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void numericUpDown_NoteSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
        }

        /// <summary>
        /// The width and height handlers take EventArgs_ChangedGeneric&lt;double&gt; instead. They
        /// can only be attached to a control whose change event uses that argument type, and
        /// swapping them with the label X or Y handlers would not match the delegate type.
        /// </summary>
        private void numericUpDown_Width_ValueChanged(object sender, EventArgs_ChangedGeneric<double> e)
        {
        }

        private void numericUpDown_Height_ValueChanged(object sender, EventArgs_ChangedGeneric<double> e)
        {
        }

        private void textBox_Name_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void textblock_DefaultText_TextChanged(object sender, TextChangedEventArgs e)
        {
        }

        private void checkBox_MusicOnPage_CheckedChanged(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// WPF creates the control through this public parameterless constructor when the control
        /// appears in markup.
        /// </summary>
        public TemplateEditor()
        {
        }

        private void button_deletePage_Click(object sender, RoutedEventArgs e)
        {
        }

        private void but_align_top_Click(object sender, RoutedEventArgs e)
        {
        }

        private void but_align_bottom_Click(object sender, RoutedEventArgs e)
        {
        }

        private void but_align_baseline_Click(object sender, RoutedEventArgs e)
        {
        }

        private void but_align_horiz_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
