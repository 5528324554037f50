namespace SolnoVia;

/// <summary>
/// One monitor's rectangle in virtual-screen pixels, as the overlay passes it to SetWindowPos.
/// </summary>
public readonly record struct MonitorBounds(int Left, int Top, int Width, int Height)
{
    /// <summary>
    /// Must match the Win32 RECT layout: four ints in this order.
    /// </summary>
    private readonly record struct RECT(int Left, int Top, int Right, int Bottom);

    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdc, ref RECT rect, IntPtr data);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, EntryPoint = "EnumDisplayMonitors")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

    /// <summary>The attached monitors, in the order Windows enumerates them (the monitor index).</summary>
    public static List<MonitorBounds> All()
    {
        var all = new List<MonitorBounds>();
        // The callback runs synchronously inside the call, so all is complete on return. Returning
        // true continues the enumeration.
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr _, IntPtr _, ref RECT r, IntPtr _) =>
        {
            // A monitor left of the primary has negative coordinates: Left -1920, Right 0 gives
            // Width 1920.
            all.Add(new MonitorBounds(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top));
            return true;
        }, IntPtr.Zero);
        return all;
    }
}
