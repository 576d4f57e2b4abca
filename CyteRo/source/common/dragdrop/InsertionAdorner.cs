using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace CyteRo.source.common.dragdrop
{
    /// <summary>
    /// The line that shows where a dropped item will land: along the leading or trailing edge of
    /// the item container it adorns (top/bottom in a vertical list, left/right in a horizontal one).
    /// A list uses halves (IsInFirstHalf); a folder tree uses three zones (IsInFirstPart,
    /// IsInLastPart, as DragDropUtilities works them out), where the middle zone draws no line
    /// because the caller highlights the folder itself.
    /// </summary>
    public class InsertionAdorner : Adorner
    {
        private static readonly Pen pen = CreatePen();
        private readonly bool isSeparatorHorizontal;
        private readonly bool usesThreeParts;
        private readonly AdornerLayer adornerLayer;

        public bool IsInFirstHalf { get; set; }
        public bool IsInFirstPart { get; set; }
        public bool IsInLastPart { get; set; }

        public InsertionAdorner(bool isSeparatorHorizontal, bool isInFirstHalf, UIElement adornedElement, AdornerLayer adornerLayer)
            : this(isSeparatorHorizontal, adornedElement, adornerLayer, false)
        {
            IsInFirstHalf = isInFirstHalf;
        }

        public InsertionAdorner(bool isSeparatorHorizontal, UIElement adornedElement, AdornerLayer adornerLayer)
            : this(isSeparatorHorizontal, adornedElement, adornerLayer, true)
        {
        }

        private InsertionAdorner(bool isSeparatorHorizontal, UIElement adornedElement, AdornerLayer adornerLayer, bool usesThreeParts)
            : base(adornedElement)
        {
            this.isSeparatorHorizontal = isSeparatorHorizontal;
            this.usesThreeParts = usesThreeParts;
            this.adornerLayer = adornerLayer;
            IsHitTestVisible = false;
            adornerLayer.Add(this);
        }

        public void Detach()
        {
            adornerLayer.Remove(this);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            bool atStart = usesThreeParts ? IsInFirstPart : IsInFirstHalf;
            if (usesThreeParts && !IsInFirstPart && !IsInLastPart)
            {
                return;
            }

            Size size = AdornedElement.RenderSize;
            Point start, end;
            if (isSeparatorHorizontal)
            {
                double y = atStart ? 0 : size.Height;
                start = new Point(0, y);
                end = new Point(size.Width, y);
            }
            else
            {
                double x = atStart ? 0 : size.Width;
                start = new Point(x, 0);
                end = new Point(x, size.Height);
            }
            drawingContext.DrawLine(pen, start, end);
        }

        private static Pen CreatePen()
        {
            Pen result = new Pen(Brushes.Gray, 2);
            result.Freeze();
            return result;
        }
    }
}
