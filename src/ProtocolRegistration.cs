using Microsoft.Win32;

namespace SolnoVia;

/// <summary>
/// Ensures <c>HKCU\Software\Classes\calbelor-overlay</c> points at the *current* host
/// executable. This is idempotent and self-healing: it re-points the moment the host path
/// changes, and an already-correct value makes it a no-op.
/// </summary>
internal static class ProtocolRegistration
{
    public const string Scheme = "calbelor-overlay";

    public static void EnsureRegistered() =>
        EnsureRegistered(Environment.ProcessPath);

    /// <summary>
    /// <paramref name="exe"/> is used verbatim as the OpenCommand host. Never throws — a
    /// registry failure must not kill an otherwise-working overlay; the scheme simply stays as-is.
    /// </summary>
    public static void EnsureRegistered(string? exe)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(exe)) return;

            using var root = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}");

            // Already correct? Skip the writes (keeps the common launch path side-effect free).
            if (string.Equals(root.GetValue("__exe") as string, exe, StringComparison.OrdinalIgnoreCase))
                return;

            root.SetValue("", "URL:SolnoVia");
            // The empty "URL Protocol" value is what makes the shell treat this key as a URL
            // scheme.
            root.SetValue("URL Protocol", "");
            root.SetValue("__exe", exe);

            using (var icon = root.CreateSubKey(@"DefaultIcon"))
            {
                icon.SetValue("", $"\"{exe}\",0");
            }

            // The open command passes the invoked URL as the first argument.
            using var command = root.CreateSubKey(@"shell\open\command");
            // The quotes keep paths with spaces whole. %1 is the full invoked URL.
            command.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch
        {
            // Best-effort; the scheme stays as it was.
        }
    }
}
