/*
 * Builds the panel icon as one frozen geometry: a circle plus a rounded bar that is turned and
 * shifted into place.
 */
using System.Windows;
using System.Windows.Media;

namespace RenvaLix.NINA.Nightfront.Activity
{
    /// <summary>
    /// The activity panel's icon: a disc above a tilted, rounded bar.
    /// </summary>
    internal static class NightFrontActivityIcon
    {
        public static GeometryGroup Create()
        {
            // The group applies its children in order, so the bar turns -35 degrees about its
            // top-left corner first and only then moves by (20, 165).
            var bar = new RectangleGeometry(new Rect(0, 0, 150, 32), 16, 16)
            {
                Transform = new TransformGroup
                {
                    Children =
                    {
                        new RotateTransform(-35, 0, 0),
                        new TranslateTransform(20, 165),
                    },
                },
            };

            var icon = new GeometryGroup
            {
                FillRule = FillRule.Nonzero,
                Children =
                {
                    new EllipseGeometry(new Point(150, 55), 26, 26),
                    bar,
                },
            };
            // Freezing makes the geometry read-only, so WPF can share it across threads.
            icon.Freeze();
            return icon;
        }
    }
}
