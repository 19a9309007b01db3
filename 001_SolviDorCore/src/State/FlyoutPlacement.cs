using System;

namespace SolviDor.Core.State
{
    /// <summary>
    /// Integer rectangle in the same units as GetCursorPos, monitor
    /// rectangles and the monitor work area.
    /// </summary>
    public struct PixelRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public PixelRect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Width { get { return Right - Left; } }
        public int Height { get { return Bottom - Top; } }
        public bool IsEmpty { get { return Width <= 0 || Height <= 0; } }

        public override string ToString()
        {
            return Left + "," + Top + "," + Right + "," + Bottom +
                   " (" + Width + "x" + Height + ")";
        }
    }

    /// <summary>Input for FlyoutPlacement.Compute. All rectangles are physical pixels.</summary>
    public sealed class PlacementInput
    {
        /// <summary>
        /// The taskbar icon's rectangle, or null when it could not be resolved -
        /// then the flyout falls back to the clock.
        /// </summary>
        public PixelRect? IconRect { get; set; }

        /// <summary>Whole monitor, for the off-screen clamp.</summary>
        public PixelRect Monitor { get; set; }

        /// <summary>
        /// Monitor work area; the whole monitor is used when it is empty.
        /// </summary>
        public PixelRect WorkArea { get; set; }

        /// <summary>Where the taskbar sits on that monitor.</summary>
        public TaskbarEdge Edge { get; set; }

        /// <summary>The taskbar's rectangle. Empty when there is none to steer clear of.</summary>
        public PixelRect Taskbar { get; set; }

        /// <summary>True when the taskbar hides itself, so its full rectangle is not where it is.</summary>
        public bool AutoHide { get; set; }

        /// <summary>Natural content height in DIPs.</summary>
        public double ContentHeightDip { get; set; }

        /// <summary>Taskbar scale: 1.0 at 96 dpi.</summary>
        public double Scale { get; set; } = 1.0;

        /// <summary>Logical width.</summary>
        public double WidthDip { get; set; } = FlyoutPlacement.WidthDip;

        /// <summary>
        /// Relative text size, applied to the logical sizes before anything else is
        /// measured: a window sized for 1.0 would be cut off at the rest.
        /// </summary>
        public double TextScale { get; set; } = 1.0;

        /// <summary>True on a right-to-left taskbar, where the clock sits on the left.</summary>
        public bool RightToLeft { get; set; }
    }

    /// <summary>Output of FlyoutPlacement.Compute. Window coordinates are physical pixels.</summary>
    public sealed class PlacementResult
    {
        public PixelRect Window { get; set; }
        public int HeightPx => Window.Height;
        public bool Shortened { get; set; }

        /// <summary>True when the icon anchor could not be used.</summary>
        public bool UsedFallbackAnchor { get; set; }
    }

    /// <summary>
    /// Pure flyout placement: no I/O. Geometry only; which message or state to
    /// show is elsewhere.
    /// </summary>
    public static class FlyoutPlacement
    {
        /// <summary>The one size of the flyout.</summary>
        public const double WidthDip = 360.0;

        /// <summary>Gap between the flyout and the taskbar, and between it and the work-area edge.</summary>
        public const double GapDip = 12.0;
        public const double WorkAreaMarginDip = 24.0;

        public const int ToggleGuardMilliseconds = 200;
        public const int FirstStateGuardMilliseconds = 500;

        public static PlacementResult Compute(PlacementInput input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));

            double scale = input.Scale > 0.0 ? input.Scale : 1.0;
            // Example: at scale 1.5 the 12 DIP gap becomes 18 px.
            int marginPx = (int)Math.Round(GapDip * scale);

            // The work area, or the whole monitor when there is none.
            var usable = Intersect(input.WorkArea.IsEmpty ? input.Monitor : input.WorkArea, input.Monitor);

            var taskbar = input.Taskbar;
            // A hidden taskbar is not taken out of the work area, so its edge is taken off here to
            // stop the flyout covering it when it shows.
            if (input.AutoHide && !taskbar.IsEmpty)
            {
                switch (input.Edge)
                {
                    case TaskbarEdge.Bottom: usable.Bottom = Math.Min(usable.Bottom, taskbar.Top); break;
                    case TaskbarEdge.Top: usable.Top = Math.Max(usable.Top, taskbar.Bottom); break;
                    case TaskbarEdge.Left: usable.Left = Math.Max(usable.Left, taskbar.Right); break;
                    default: usable.Right = Math.Min(usable.Right, taskbar.Left); break;
                }
            }

            int left = usable.Left + marginPx;
            int right = usable.Right - marginPx;
            int top = usable.Top + marginPx;
            int bottom = usable.Bottom - marginPx;

            if (!taskbar.IsEmpty)
            {
                switch (input.Edge)
                {
                    case TaskbarEdge.Bottom: bottom = Math.Min(bottom, taskbar.Top - marginPx); break;
                    case TaskbarEdge.Top: top = Math.Max(top, taskbar.Bottom + marginPx); break;
                    case TaskbarEdge.Left: left = Math.Max(left, taskbar.Right + marginPx); break;
                    default: right = Math.Min(right, taskbar.Left - marginPx); break;
                }
            }

            // Kept at least 1 so that a cramped screen still yields a window with positive size.
            int availableWidth = Math.Max(1, right - left);
            int availableHeight = Math.Max(1, bottom - top);

            // The relative text size applies to the logical baseline before anything
            // else is measured: a window sized at 1.0 would be cut off at the rest.
            double text = input.TextScale > 0.0 ? input.TextScale : 1.0;
            // Example: 400 DIP at scale 1.25 with text 1.2 gives 600 px.
            int fullHeight = (int)Math.Round(Math.Max(0.0, input.ContentHeightDip) * scale * text);
            int windowWidth = Math.Min((int)Math.Round(input.WidthDip * scale * text), availableWidth);
            int windowHeight = Math.Min(Math.Max(fullHeight, 1), availableHeight);
            // Shortened means the content is taller than the room left, so the caller has to let
            // it scroll.
            bool shortened = fullHeight > availableHeight;

            var icon = input.IconRect ?? default(PixelRect);
            bool haveIcon = input.IconRect.HasValue && !icon.IsEmpty;

            int x, y;

            if (input.Edge == TaskbarEdge.Bottom || input.Edge == TaskbarEdge.Top)
            {
                // When there is no icon, icon is the default rectangle; its centre is computed but
                // then not used.
                int anchorCenterX = (icon.Left + icon.Right) / 2;

                if (haveIcon)
                {
                    x = anchorCenterX - windowWidth / 2;
                }
                else if (input.RightToLeft)
                {
                    // The clock's side when the icon cannot be measured.
                    x = Math.Max(taskbar.Left, usable.Left) + marginPx;
                }
                else
                {
                    // Without an icon the flyout is right-aligned next to the clock end of the
                    // taskbar.
                    x = Math.Min(taskbar.Right, usable.Right) - marginPx - windowWidth;
                }

                y = input.Edge == TaskbarEdge.Bottom ? bottom - windowHeight : top;
            }
            else
            {
                int anchorCenterY = (icon.Top + icon.Bottom) / 2;

                if (haveIcon)
                {
                    y = anchorCenterY - windowHeight / 2;
                }
                else
                {
                    y = Math.Min(taskbar.Bottom, usable.Bottom) - marginPx - windowHeight;
                }

                x = input.Edge == TaskbarEdge.Left ? left : right - windowWidth;
            }

            // The clamp runs last, so a flyout centred on an icon near a corner stays inside the
            // margins; left wins when the window is wider than the room.
            x = Math.Max(left, Math.Min(x, right - windowWidth));
            y = Math.Max(top, Math.Min(y, bottom - windowHeight));

            return new PlacementResult
            {
                Window = new PixelRect(x, y, x + windowWidth, y + windowHeight),
                Shortened = shortened,
                UsedFallbackAnchor = !haveIcon,
            };
        }

        private static PixelRect Intersect(PixelRect a, PixelRect b)
        {
            return new PixelRect(
                Math.Max(a.Left, b.Left),
                Math.Max(a.Top, b.Top),
                Math.Min(a.Right, b.Right),
                Math.Min(a.Bottom, b.Bottom));
        }
    }
}
