using System;
using System.Windows;
using System.Windows.Media;

namespace App;

/// <summary>
/// Utilitários globais para posicionar janelas WPF.
/// Centraliza a lógica de centralização para que qualquer parte do app
/// chame CenterOnElement() e receba o comportamento correto em qualquer resolução.
/// </summary>
public static class WindowCentering
{
    /// <summary>
    /// Centraliza a janela <paramref name="child"/> sobre o <see cref="FrameworkElement"/>
    /// <paramref name="owner"/>, convertendo a posição do owner para coordenadas da tela.
    ///
    /// yOffset positivo desloca a janela para baixo em relação ao owner,
    /// negativo para cima.
    /// </summary>
    public static void CenterOnElement(Window child, FrameworkElement? owner, double yOffset = 0)
    {
        if (child == null || owner == null) return;

        var source = PresentationSource.FromVisual(owner);
        // An owner not yet shown has no presentation source, and PointToScreen would then throw.
        if (source?.CompositionTarget == null) return;

        // Converte coordenadas do owner para pixels reais de hardware
        var topLeft = owner.PointToScreen(new Point(0, 0));
        // PointToScreen returns device pixels, but Left, Top and Width are in device-independent
        // units, so the point is converted back. At 150% scaling, pixel 300 becomes 200.
        var transform = source.CompositionTarget.TransformFromDevice;
        var ownerTl = transform.Transform(topLeft);

        // Example: owner at x 100, width 800, child width 400 gives left 300.
        double left = ownerTl.X + (owner.ActualWidth  - child.Width)  / 2.0;
        double top  = ownerTl.Y + (owner.ActualHeight - child.Height) / 2.0 + yOffset;

        SetPosition(child, left, top);
    }

    /// <summary>
    /// Centraliza a janela <paramref name="child"/> no monitor principal (área útil).
    /// </summary>
    public static void CenterOnWorkArea(Window child)
    {
        if (child == null) return;

        var wa   = SystemParameters.WorkArea;
        double left = wa.Left + (wa.Width  - child.Width)  / 2.0;
        double top  = wa.Top  + (wa.Height - child.Height) / 2.0;

        SetPosition(child, left, top);
    }

    // ── Central de ajuste de posição ──────────────────────────────────────

    private static void SetPosition(Window child, double left, double top)
    {
        double vLeft   = SystemParameters.VirtualScreenLeft;
        double vTop    = SystemParameters.VirtualScreenTop;
        double vRight  = vLeft + SystemParameters.VirtualScreenWidth  - child.Width;
        double vBottom = vTop  + SystemParameters.VirtualScreenHeight - child.Height;

        // Manual lets the Left and Top set here take effect instead of a startup location.
        child.WindowStartupLocation = WindowStartupLocation.Manual;
        // The window is clamped to the whole virtual desktop. If the child is wider than the
        // desktop, vRight is below vLeft and Math.Max wins, so the left edge sits at vLeft.
        child.Left = Math.Max(vLeft, Math.Min(left, vRight));
        child.Top  = Math.Max(vTop,  Math.Min(top,  vBottom));
    }
}
