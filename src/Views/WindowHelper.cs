using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace CyneNia.Views;

public static class WindowHelper
{
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWCP_ROUND = 2;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>Encaixa a janela na área de trabalho com folga (tela de notebook pequeno não
    /// pode cortar o rodapé onde ficam os botões OK/Cancelar dos diálogos).</summary>
    public static void FitToWorkArea(Window w, double maxFraction = 0.94)
    {
        var wa = SystemParameters.WorkArea;
        // The minimum sizes are capped to the work area first, so the Max below cannot push the
        // window past the screen.
        w.MinWidth = Math.Min(w.MinWidth, wa.Width);
        w.MinHeight = Math.Min(w.MinHeight, wa.Height);
        // NaN means auto size, which is left alone. For example, a 1000 px width on a 900 px work
        // area becomes 846 at 0.94.
        if (!double.IsNaN(w.Width)) w.Width = Math.Max(w.MinWidth, Math.Min(w.Width, wa.Width * maxFraction));
        if (!double.IsNaN(w.Height)) w.Height = Math.Max(w.MinHeight, Math.Min(w.Height, wa.Height * maxFraction));
    }

    /// <summary>Cantos arredondados no Windows 11 (no 10 é ignorado).</summary>
    public static void RoundCorners(Window w)
    {
        // Before the window has a handle, it is IntPtr.Zero. The DWM call just fails and its
        // result is ignored.
        try
        {
            var h = new WindowInteropHelper(w).Handle;
            int pref = DWMWCP_ROUND;
            DwmSetWindowAttribute(h, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, sizeof(int));
        }
        catch { }
    }
}
