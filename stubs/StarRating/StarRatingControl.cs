// Stand-in for the outside StarRating control assembly (StarRatingControl), which no package
// registry serves here. Own code written from CyteRo's use: RecipePrinter sets its Width and
// RatingValue and places it after the recipe name in the printed document.
using System;
using System.Windows;
using System.Windows.Media;

namespace StarRating
{
    /// <summary>
    /// Draws a row of StarCount stars across its width, the first RatingValue of them filled.
    /// Its height follows from the width, one square cell per star.
    /// </summary>
    public class StarRatingControl : FrameworkElement
    {
        private const int StarCount = 5;

        public static readonly DependencyProperty RatingValueProperty = DependencyProperty.Register(
            "RatingValue", typeof(int), typeof(StarRatingControl),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

        public int RatingValue
        {
            get { return (int)GetValue(RatingValueProperty); }
            set { SetValue(RatingValueProperty, value); }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double width = double.IsInfinity(availableSize.Width) ? StarCount * 16 : availableSize.Width;
            return new Size(width, width / StarCount);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double cell = ActualWidth / StarCount;
            Pen outline = new Pen(Brushes.DarkGoldenrod, 1);
            for (int i = 0; i < StarCount; i++)
            {
                dc.DrawGeometry(i < RatingValue ? Brushes.Gold : null, outline, Star(new Point((i + 0.5) * cell, cell / 2), cell / 2 - 1));
            }
        }

        /// <summary>
        /// Five-pointed star around the centre, first point straight up; inner corners at 0.4 of the radius.
        /// </summary>
        private static Geometry Star(Point centre, double radius)
        {
            StreamGeometry star = new StreamGeometry();
            using (StreamGeometryContext ctx = star.Open())
            {
                for (int k = 0; k < 10; k++)
                {
                    double angle = Math.PI * (k / 5.0 - 0.5), length = k % 2 == 0 ? radius : radius * 0.4;
                    Point p = new Point(centre.X + length * Math.Cos(angle), centre.Y + length * Math.Sin(angle));
                    if (k == 0) ctx.BeginFigure(p, true, true); else ctx.LineTo(p, true, true);
                }
            }
            star.Freeze();
            return star;
        }
    }
}
