using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace NordaVio.Applications.JobMap.Views
{
    /// <summary>
    /// Markiert das Element, bei dem der Cursor gerade ist.
    /// </summary>
    public class HighlightAdorner : Adorner
    {
        /// <summary>
        /// Ebene des Rahmens - speichern für manuell löschen.
        /// </summary>
        private AdornerLayer adornerLayer;

        /// <summary>
        /// Position des Cursors.
        /// </summary>
        public Point CursorPosition { get; set; }

        /// <summary>
        /// Erstellt einen neuen Rahmen.
        /// </summary>
        /// <param name="adornedElement">Element, das umrahmt werden soll.</param>
        /// <param name="adornerLayer">Ebene des Rahmens.</param>
        public HighlightAdorner(UIElement adornedElement, AdornerLayer adornerLayer) : base(adornedElement)
        {
            this.adornerLayer = adornerLayer;
            this.IsHitTestVisible = false;
            this.adornerLayer.Add(this);
        }

        /// <summary>
        /// Zeichnet die Markierung.
        /// </summary>
        /// <param name="drawingContext">Kontext.</param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            UIElement adornedElement = this.AdornedElement;
            if (adornedElement == null)
            {
                return;
            }

            Point start = new Point();
            Point end = new Point();

            TreeViewItem itemControl = adornedElement as TreeViewItem;
            if (itemControl == null)
            {
                return;
            }

            FrameworkElement headerControl = GetHeaderControl(itemControl);
            if (headerControl == null)
            {
                return;
            }

            double controlHeight = headerControl.ActualHeight;

            if (this.CursorPosition.Y < controlHeight / 2)
            {
                start = new Point(0, 0);
                end = new Point(itemControl.ActualWidth, 0);
            }
            else
            {
                start = new Point(0, itemControl.ActualHeight);
                end = new Point(itemControl.ActualWidth, itemControl.ActualHeight);
            }

            drawingContext.DrawLine(new Pen(Brushes.Gray, 2), start, end);
        }

        /// <summary>
        /// Steuerelement der Beschriftung.
        /// </summary>
        /// <param name="item">Element aus dem TreeView.</param>
        /// <returns>Beschriftung.</returns>
        private FrameworkElement GetHeaderControl(TreeViewItem item)
        {
            return (FrameworkElement)item.Template.FindName("PART_Header", item);
        }

        public void Detach()
        {
            adornerLayer.Remove(this);
        }
    }
}
