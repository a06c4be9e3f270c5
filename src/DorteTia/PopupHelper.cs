/*
 * Places WPF popup windows in DIPs. CenterOn centers a popup over an element by converting the
 * element's screen origin out of device pixels. CenterOnPrimaryScreen centers a popup in the
 * primary work area. Both pass the result to ClampAndApply, which keeps the window inside the
 * virtual screen and switches it to manual placement.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DorteTia
{
    /// <summary>
    /// Helper de positionnement des fenêtres popup : centre une popup sur un élément,
    /// en bornant le résultat à l'écran virtuel multi-écran (sinon un popup peut
    /// déborder hors de l'écran).
    /// </summary>
    public static class PopupHelper
    {
        /// <summary>
        /// Centre une fenêtre popup sur un élément, décalée en Y (négatif = un peu plus haut).
        /// Centrage calculé en coordonnées écran (DPI), puis bornage à l'écran virtuel.
        /// </summary>
        public static void CenterOn(Window popup, FrameworkElement target, double offsetY = 0)
        {
            if (popup == null || target == null) return;

            var source = PresentationSource.FromVisual(target);
            // Without a presentation source, for example an element not yet in a shown window, the
            // popup keeps its current placement.
            if (source?.CompositionTarget == null) return;

            Point pos = target.PointToScreen(new Point(0, 0));
            // PointToScreen returns device pixels and TransformFromDevice turns them into DIPs to
            // match popup.Left/Top; at 150% scaling, 300 px becomes 200.
            Point tl = source.CompositionTarget.TransformFromDevice.Transform(pos);

            // popup.Width and Height are used, not ActualWidth/ActualHeight, so they must be set
            // explicitly; an unset Width is NaN and carries through to Left.
            double left = tl.X + (target.ActualWidth - popup.Width) / 2;
            double top = tl.Y + (target.ActualHeight - popup.Height) / 2 + offsetY;

            ClampAndApply(popup, left, top);
        }

        /// <summary>
        /// Centre une fenêtre popup sur l'écran principal (fallback quand aucun
        /// élément de référence n'est disponible — ex : bouton disabled).
        /// </summary>
        public static void CenterOnPrimaryScreen(Window popup)
        {
            if (popup == null) return;

            Rect work = SystemParameters.WorkArea;
            double left = work.Left + (work.Width - popup.Width) / 2;
            double top = work.Top + (work.Height - popup.Height) / 2;

            ClampAndApply(popup, left, top);
        }

        /// <summary>
        /// Borne left/top à l'écran virtuel (coordonnées DIP, élargies aux écrans à
        /// gauche/au-dessus : Left parfois négatif) et applique en manuel.
        /// </summary>
        private static void ClampAndApply(Window popup, double left, double top)
        {
            double minLeft = SystemParameters.VirtualScreenLeft;
            double minTop = SystemParameters.VirtualScreenTop;
            // Subtracting the popup size keeps its right and bottom edges on screen; a virtual
            // screen with left 0 and width 1920 and a popup 380 wide give maxLeft 1540.
            double maxLeft = SystemParameters.VirtualScreenLeft
                             + SystemParameters.VirtualScreenWidth - popup.Width;
            double maxTop = SystemParameters.VirtualScreenTop
                            + SystemParameters.VirtualScreenHeight - popup.Height;

            popup.WindowStartupLocation = WindowStartupLocation.Manual;
            // Min is applied before Max, so when the popup is wider than the virtual screen,
            // maxLeft drops below minLeft and the left edge is pinned to minLeft.
            popup.Left = Math.Max(minLeft, Math.Min(left, maxLeft));
            popup.Top = Math.Max(minTop, Math.Min(top, maxTop));
        }
    }
}
