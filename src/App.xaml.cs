using System.Windows;
using Microsoft.Win32;

namespace SolnoVia;

/// <summary>
/// The start: registers the URL scheme, covers each monitor with an overlay window, follows
/// display changes, and hands each of the page's messages to its monitor's window. The
/// windows can't be closed by the user, so the overlay ends when the bridge does.
/// </summary>
public partial class App : Application
{
    private readonly List<OverlayWindow> _windows = [];   // by monitor index

    /// <summary>
    /// The windows exist only once the page's messages start arriving, so a message never finds an
    /// index missing only because its window is not built yet.
    /// </summary>
    private async void OnStartup(object sender, StartupEventArgs e)
    {
        ProtocolRegistration.EnsureRegistered();
        CoverMonitors();
        // The windows belong to the dispatcher thread, so the rebuild is posted there rather than
        // run on the thread raising the event.
        SystemEvents.DisplaySettingsChanged += (_, _) => Dispatcher.BeginInvoke(CoverMonitors);

        try
        {
            // Messages arrive off the UI thread; Route touches windows, so each is posted to the
            // dispatcher in arrival order.
            await new Bridge(Bridge.DefaultPort, m => Dispatcher.BeginInvoke(() => Route(m)), e.Args.FirstOrDefault())
                .RunAsync();
        }
        catch
        {
            // The page dropped, or an overlay already running holds the port: end quietly.
        }
        Shutdown();
    }

    /// <summary>Retargets the window at each monitor index that exists and adds one for a new index.</summary>
    private void CoverMonitors()
    {
        var monitors = MonitorBounds.All();
        for (int i = 0; i < monitors.Count; i++)
        {
            if (i < _windows.Count) { _windows[i].Retarget(monitors[i]); continue; }
            var window = new OverlayWindow(monitors[i]);
            _windows.Add(window);
            window.Show();
        }
    }

    private void Route(BridgeMessage m)
    {
        // The index comes from the page and may name no window; such a message is dropped.
        if (m.Monitor < 0 || m.Monitor >= _windows.Count) return;
        var w = _windows[m.Monitor];
        // A null or unknown Type is ignored.
        switch (m.Type)
        {
            case "pose": w.ApplyCursor(m); break;
            case "ink": w.ApplyInk(m); break;
            case "inkEnd": w.EndInk(m.User); break;
            case "erase": w.EraseAt(m.X, m.Y); break;
            case "clear": w.ClearInk(); break;
            case "shape": w.AddShape(m); break;
            case "text": w.AddText(m); break;
        }
    }
}
