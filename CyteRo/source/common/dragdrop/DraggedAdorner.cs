/*
 * Shows a see-through copy of the dragged data, built from its template, that follows the pointer
 * above other content. The constructor adds it to the layer at once; callers move it with
 * SetPosition and must call Detach when the drag ends, or the ghost stays on screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace CyteRo.source.common.dragdrop
{
    /// <summary>
    /// The ghost of the item being dragged: its drag template, drawn see-through on the window's
    /// adorner layer at the position SetPosition last gave (window coordinates).
    /// </summary>
    public class DraggedAdorner : Adorner
    {
        private readonly ContentPresenter contentPresenter;
        private readonly AdornerLayer adornerLayer;
        private double left;
        private double top;

        public DraggedAdorner(object dragDropData, DataTemplate dragDropTemplate, UIElement adornedElement, AdornerLayer adornerLayer)
            : base(adornedElement)
        {
            this.adornerLayer = adornerLayer;
            contentPresenter = new ContentPresenter { Content = dragDropData, ContentTemplate = dragDropTemplate, Opacity = 0.7 };
            // Registering the presenter as a visual child, with VisualChildrenCount and
            // GetVisualChild reporting it, is what lets it be measured, arranged and drawn.
            AddVisualChild(contentPresenter);
            // The ghost must not catch the drag events meant for the lists under the cursor.
            IsHitTestVisible = false;
            adornerLayer.Add(this);
        }

        public void SetPosition(double left, double top)
        {
            this.left = left;
            this.top = top;
            // Update makes the layer ask GetDesiredTransform again, which is how a new position
            // takes effect without a new measure.
            adornerLayer.Update(AdornedElement);
        }

        public void Detach()
        {
            adornerLayer.Remove(this);
        }

        protected override Size MeasureOverride(Size constraint)
        {
            contentPresenter.Measure(constraint);
            return contentPresenter.DesiredSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            contentPresenter.Arrange(new Rect(finalSize));
            return finalSize;
        }

        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return contentPresenter;
        }

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            GeneralTransformGroup result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            // The offset is added after the layer's own transform, so left and top move the whole
            // ghost by that many units.
            result.Children.Add(new TranslateTransform(left, top));
            return result;
        }
    }
}
