using System.Diagnostics;

namespace FfbDoctor.Bridge;

/// <summary>
/// The desktop's own opener and a folder dialog: explorer on Windows, xdg-open and zenity
/// elsewhere.
/// </summary>
public sealed class DesktopServices : IDesktopServices
{
    public void OpenUrl(Uri url) => Open(url.AbsoluteUri);

    public void Reveal(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            Process.Start("explorer.exe", "/select,\"" + path + "\"")?.Dispose();
            return;
        }

        // Other desktops have no "select this file": the folder holding it opens instead.
        Open(Path.GetDirectoryName(path)!);
    }

    public async Task<string?> PickFolderAsync(string title)
    {
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("powershell", ["-NoProfile", "-Command",
                "Add-Type -AssemblyName System.Windows.Forms; $d = New-Object System.Windows.Forms.FolderBrowserDialog; " +
                "$d.Description = $args[0]; if ($d.ShowDialog() -eq 'OK') { $d.SelectedPath }", title])
            : new ProcessStartInfo("zenity", ["--file-selection", "--directory", "--title=" + title]);
        start.RedirectStandardOutput = true;
        using var dialog = Process.Start(start)!;
        var chosen = (await dialog.StandardOutput.ReadToEndAsync().ConfigureAwait(false)).Trim();
        await dialog.WaitForExitAsync().ConfigureAwait(false);
        // Cancelling the dialog ends it with nothing chosen.
        return dialog.ExitCode == 0 && chosen.Length > 0 ? chosen : null;
    }

    private static void Open(string target)
    {
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(target) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", [target]);
        Process.Start(start)?.Dispose();
    }
}
