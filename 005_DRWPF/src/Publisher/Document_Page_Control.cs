/*
 * Provides a WPF panel that draws one Document_Page. It registers itself as the page's Control,
 * adds the page's label controls, and adds one RowControl for each row present when it is
 * constructed. Measuring and arranging place every child at the absolute canvas coordinates of its
 * label or row bounds. The panel ignores the size it is offered and always reports the page's
 * CanvasSize. Rows added to the page later are not shown by an existing panel.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using DRWPF.SydeRio;

namespace Publisher
{
    class Document_Page_Control : Panel, IDisposable
    {
        private Document_Page page;
        private RowControl[] rowControls;

        public Document_Page_Control(Document_Page dp)
        {
            dp.Control = this;

            this.Background = new SolidColorBrush(Colors.White);
            page = dp;
            this.Width = page.CanvasSize.Width;
            this.Height = page.CanvasSize.Height;
            page.LabelItems.Select(a => a.VR).ToList().ForEach(a => Children.Add(a.Control));

            // The row controls are a fixed snapshot of dp.Rows taken at construction.
            rowControls = new RowControl[dp.Rows.Count];
            for (int i = 0; i < dp.Rows.Count; i++)
            {
                RowControl rc = new RowControl();
                rc.Attach(dp.Rows[i]);
                Children.Add(rc);
                rowControls[i] = rc;
            }
            // Clipping hides any label or row drawn outside the canvas.
            this.ClipToBounds = true;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            availableSize = new Size(page.CanvasSize.Width, page.CanvasSize.Height);
            foreach (var tr in page.LabelItems)
                tr.VR.Control.Measure(availableSize);
            for (int i = 0; i < rowControls.Length; i++)
            {
                var rc = rowControls[i];
                // Each row is measured at the exact size of its music bounds, not at the page
                // size.
                rc.Measure(new Size(rc.MusicRepresentation.Bounds.Width, rc.MusicRepresentation.Bounds.Height));
            }
            return availableSize;
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (var tr in page.LabelItems)
            {
                tr.VR.Control.Arrange(new Rect(tr.VR.CanvasLeft, tr.VR.CanvasTop, tr.VR.Control.DesiredSize.Width, tr.VR.Control.DesiredSize.Height));
            }
            for (int i = 0; i < rowControls.Length; i++)
            {
                var rc = rowControls[i];
                RectangleInt ri = rc.MusicRepresentation.Bounds;
                rc.Arrange(new Rect(ri.Left, ri.Top, ri.Width, ri.Height));
            }
            return new Size(page.CanvasSize.Width, page.CanvasSize.Height);
        }

        public void Dispose()
        { page = null; }
    }

}
