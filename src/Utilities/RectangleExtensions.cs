/*
 * Geometry helpers that convert a GDI+ Rectangle to a WPF Rect and center or combine Rects.
 */
using System.Drawing;
using System.Collections.Generic;
using System.Windows;

namespace EvteTo.ViewClient.Utilities
{
    public static class RectangleExtensions
    {
        public static Rect ToRect(this Rectangle @this)
        {
            return new Rect(@this.X, @this.Y, @this.Width, @this.Height);
        }

        public static System.Windows.Point CenterPoint(this Rect @this)
        {
            return new System.Windows.Point((@this.Left + @this.Right) / 2, (@this.Top + @this.Bottom) / 2);
        }

        public static void Center(this ref Rect @this, Rect rect)
        {
            // Moves this rect, keeping its size, so that its center matches rect's center.
            @this = Center(rect, @this.Width, @this.Height);
        }

        public static Rect Center(this Rect @this, double width, double height)
        {
            if (double.IsInfinity(width) || double.IsInfinity(height))
                return @this;
            // Example: centering 40 by 20 inside (0,0,100,50) gives (30,15,40,20). A size larger
            // than the container gives negative offsets and overhangs both sides.
            return new Rect(@this.Left + (@this.Width - width) / 2, @this.Top + (@this.Height - height) / 2, width, height);
        }

        public static Rect GetBounds(this IEnumerable<Rect> rects)
        {
            // An empty sequence yields Rect.Empty. Because a union with Empty returns the other
            // rect, the first element becomes the starting bounds.
            Rect bounds = Rect.Empty;
            foreach (var rect in rects)
            {
                bounds.Union(rect);
            }
            return bounds;
        }
    }
}
