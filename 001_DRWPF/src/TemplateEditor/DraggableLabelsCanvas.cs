using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DRWPF.Templates;
using DRWPF.SydeRio;

namespace DRWPF.TemplateEditor
{
    /// <summary>
    /// This is the editor panel for label templates. It adds no layout of its own beyond Panel and
    /// raises ItemSelected.
    /// </summary>
    public class DraggableLabelsCanvas : Panel
    {

        /// <summary>
        /// Indicates a new selection was made (or reselection) was made, or the selection was removed.
        /// </summary>
        public event EventHandler ItemSelected;

        public DraggableLabelsCanvas() { }
    }
}
