/*
 * Gathers Pit House install records and MOZA-related Windows registry state into one
 * MozaSystemInfo. Scan first turns running "moza" processes whose names look like Pit House into
 * installs. On Windows it then reads uninstall entries, device enumeration nodes, SERIALCOMM and
 * DirectInput OEM keys. Each of these reads goes through Try, so a permission or IO failure
 * becomes a line in the errors list instead of an exception. Every string value read is passed
 * through the PathRedactor before it is stored, and InstallFolders later reduces the collected
 * installs to distinct, existing folders outside Windows.
 */
using System.Globalization;
using System.Runtime.Versioning;
using System.Security;
using FfbDoctor.Core.Platform;
using FfbDoctor.Core.Processes;
using Microsoft.Win32;

namespace FfbDoctor.Core.Moza;

/// <summary>
/// Finds Pit House installs and the Windows state Moza games read when they
/// enumerate wheels.
/// </summary>
public static class MozaSystemScanner
{
    /// <summary>
    /// Kept as hex text because registry device key names carry the vendor as "VID_346E";
    /// IsMozaVendorKey builds its match string from this.
    /// </summary>
    public const string UsbVendorId = "346E";

    public static MozaSystemInfo Scan(IReadOnlyList<ProcessRecord> processes, PathRedactor redactor)
    {
        ArgumentNullException.ThrowIfNull(processes);
        ArgumentNullException.ThrowIfNull(redactor);

        List<string> errors = [];
        var installs = new List<PitHouseInstall>();
        var usb = new List<RegistryKeyDump>();
        var serial = new Dictionary<string, object?>();
        var dinput = new List<RegistryKeyDump>();

        // A process needs a known path, since the install location is taken from its executable's
        // directory.
        foreach (var process in processes.Where(p =>
            p.Category == "moza" && p.Path is not null && LooksLikePitHouse(p.Name)))
        {
            installs.Add(new PitHouseInstall(
                process.ProductName ?? process.Name,
                process.FileVersion,
                process.CompanyName,
                Path.GetDirectoryName(process.Path),
                "running process"));
        }

        // Off Windows the result still holds the process-derived installs, plus one note
        // explaining why the registry was skipped.
        if (OperatingSystem.IsWindows())
        {
            ScanRegistry(redactor, errors, installs, usb, serial, dinput);
        }
        else
        {
            errors.Add("Registry scan skipped: not running on Windows.");
        }

        return new MozaSystemInfo(installs, usb, serial, dinput, errors);
    }

    [SupportedOSPlatform("windows")]
    private static void ScanRegistry(
        PathRedactor redactor,
        List<string> errors,
        List<PitHouseInstall> installs,
        List<RegistryKeyDump> usb,
        Dictionary<string, object?> serial,
        List<RegistryKeyDump> dinput)
    {
        Try(errors, "uninstall entries", () => installs.AddRange(ReadUninstallEntries()));
        // USB and HID nodes land in the same list; their dump paths tell them apart.
        Try(errors, "Enum\\USB", () => usb.AddRange(ReadDeviceNodes(@"SYSTEM\CurrentControlSet\Enum\USB", redactor)));
        Try(errors, "Enum\\HID", () => usb.AddRange(ReadDeviceNodes(@"SYSTEM\CurrentControlSet\Enum\HID", redactor)));

        Try(errors, "SERIALCOMM", () =>
        {
            // A missing key (no serial ports present) is not an error and leaves the dictionary
            // empty.
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (key is null)
            {
                return;
            }

            foreach (var (name, value) in ReadValues(key, redactor))
            {
                serial[name] = value;
            }
        });

        // The machine and per-user OEM trees share one Try and one vendor filter. Depth 2 dumps
        // each matching key plus two levels of subkeys.
        Try(errors, "DirectInput OEM", () =>
        {
            dinput.AddRange(ReadMatchingChildren(
                Registry.CurrentUser,
                @"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\Joystick\OEM",
                IsMozaVendorKey,
                2,
                redactor));
            dinput.AddRange(ReadMatchingChildren(
                Registry.LocalMachine,
                @"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\Joystick\OEM",
                IsMozaVendorKey,
                2,
                redactor));
        });
    }

    /// <summary>
    /// Directories worth scanning for a pack: every registered Pit House
    /// install, deduplicated, minus Windows itself.
    /// </summary>
    public static IReadOnlyList<string> InstallFolders(MozaSystemInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);

        // GetFolderPath can return an empty string; the length check then disables the Windows
        // filter, rather than letting StartsWith("") drop every folder.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Filtering runs before trimming, and Distinct keeps the first of folders that differ only
        // by case or trailing separator; process-derived installs come first in the list.
        return info.PitHouseInstalls
            .Select(i => i.InstallLocation)
            .Where(d => !string.IsNullOrWhiteSpace(d) && Directory.Exists(d))
            .Where(d => windows.Length == 0 || !d!.StartsWith(windows, StringComparison.OrdinalIgnoreCase))
            .Select(d => d!.TrimEnd('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Substring match, so a device key such as "VID_346E&amp;PID_0004" qualifies, in any letter
    /// case.
    /// </summary>
    internal static bool IsMozaVendorKey(string keyName) =>
        keyName.Contains("VID_" + UsbVendorId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Registry reads are best-effort. Pit House's install and SERIALCOMM keys
    /// exist, but nothing guarantees that and permissions vary, so one
    /// unreadable hive becomes a note rather than a failed scan.
    /// </summary>
    private static void Try(List<string> errors, string what, Action action)
    {
        // Only security, access and IO exceptions are caught; any other exception escapes from
        // Scan.
        try
        {
            action();
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException or IOException)
        {
            // The label prefixes the message, e.g. "Enum\USB: <message>".
            errors.Add(what + ": " + exception.Message);
        }
    }

    [SupportedOSPlatform("windows")]
    private static IEnumerable<PitHouseInstall> ReadUninstallEntries()
    {
        // These cover the 64-bit and 32-bit machine views plus the per-user list, so one product
        // can yield more than one install record.
        foreach (var (hive, path) in new[]
        {
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        })
        {
            using var uninstall = hive.OpenSubKey(path);
            if (uninstall is null)
            {
                continue;
            }

            foreach (var subKeyName in uninstall.GetSubKeyNames())
            {
                using var app = uninstall.OpenSubKey(subKeyName);
                // app is null when the subkey disappears between listing and opening.
                var displayName = app?.GetValue("DisplayName") as string;
                var publisher = app?.GetValue("Publisher") as string;
                if (app is null || displayName is null || !LooksLikeMoza(displayName, publisher))
                {
                    continue;
                }

                var location = app.GetValue("InstallLocation") as string;
                if (string.IsNullOrWhiteSpace(location))
                {
                    // DisplayIcon usually points at Pit House.exe
                    var icon = app.GetValue("DisplayIcon") as string;
                    if (icon is not null)
                    {
                        // DisplayIcon may be quoted and carry an icon index, e.g.
                        // "\"C:\Apps\PH\app.exe\",0": the split keeps the quoted path, Trim drops
                        // the quotes, and GetDirectoryName gives C:\Apps\PH.
                        location = Path.GetDirectoryName(icon.Split(',')[0].Trim('"'));
                    }
                }

                yield return new PitHouseInstall(
                    displayName,
                    app.GetValue("DisplayVersion") as string,
                    publisher,
                    location,
                    $"uninstall entry {hive.Name}\\{path}\\{subKeyName}");
            }
        }
    }

    internal static bool LooksLikePitHouse(string processName) =>
        processName.Contains("pit house", StringComparison.OrdinalIgnoreCase) ||
        processName.Contains("pithouse", StringComparison.OrdinalIgnoreCase);

    internal static bool LooksLikeMoza(string displayName, string? publisher)
    {
        // A null publisher concatenates as empty, so only the display name is then searched.
        var haystack = displayName + " " + publisher;
        return haystack.Contains("pit house", StringComparison.OrdinalIgnoreCase)
            || haystack.Contains("pithouse", StringComparison.OrdinalIgnoreCase)
            || haystack.Contains("moza", StringComparison.OrdinalIgnoreCase)
            || haystack.Contains("gudsen", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks Enum\USB (or Enum\HID) looking for MOZA vendor 346E, going one
    /// level into each instance's Device Parameters where the force-feedback
    /// enable lives.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static IEnumerable<RegistryKeyDump> ReadDeviceNodes(string enumPath, PathRedactor redactor)
    {
        // Being an iterator, this opens nothing until AddRange enumerates it, which happens inside
        // Try.
        using var root = Registry.LocalMachine.OpenSubKey(enumPath);
        if (root is null)
        {
            yield break;
        }

        foreach (var deviceId in root.GetSubKeyNames())
        {
            RegistryKey? device;
            // A SecurityException on one device node skips just that node, so the walk continues;
            // other exceptions reach Try and end this Enum walk.
            try
            {
                device = root.OpenSubKey(deviceId);
            }
            catch (SecurityException)
            {
                continue;
            }

            if (device is null)
            {
                continue;
            }

            using (device)
            {
                foreach (var instance in device.GetSubKeyNames())
                {
                    RegistryKey? instanceKey;
                    try
                    {
                        instanceKey = device.OpenSubKey(instance);
                    }
                    catch (SecurityException)
                    {
                        continue;
                    }

                    if (instanceKey is null)
                    {
                        continue;
                    }

                    using (instanceKey)
                    {
                        // Values are read before the relevance test, because a node without the
                        // vendor ID still counts when any string value mentions MOZA. These values
                        // are already redacted.
                        var values = ReadValues(instanceKey, redactor);
                        var relevant = IsMozaVendorKey(deviceId) ||
                                       values.Values.OfType<string>().Any(
                                           v => v.Contains("MOZA", StringComparison.OrdinalIgnoreCase));
                        if (!relevant)
                        {
                            continue;
                        }

                        var children = new List<RegistryKeyDump>();
                        // Only Device Parameters is dumped below an instance, and only its values,
                        // with no deeper subkeys.
                        using var parameters = instanceKey.OpenSubKey("Device Parameters");
                        if (parameters is not null)
                        {
                            children.Add(new RegistryKeyDump("Device Parameters", ReadValues(parameters, redactor), []));
                        }

                        // The HKLM prefix is written literally because ReadDeviceNodes always
                        // opens under LocalMachine.
                        yield return new RegistryKeyDump($@"HKLM\{enumPath}\{deviceId}\{instance}", values, children);
                    }
                }
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static IEnumerable<RegistryKeyDump> ReadMatchingChildren(
        RegistryKey hive,
        string path,
        Func<string, bool> match,
        int depth,
        PathRedactor redactor)
    {
        using var parent = hive.OpenSubKey(path);
        if (parent is null)
        {
            yield break;
        }

        // The match sees only subkey names, never their values.
        foreach (var name in parent.GetSubKeyNames().Where(match))
        {
            using var child = parent.OpenSubKey(name);
            if (child is not null)
            {
                yield return DumpKey(child, $@"{hive.Name}\{path}\{name}", depth, redactor);
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static RegistryKeyDump DumpKey(RegistryKey key, string path, int depth, PathRedactor redactor)
    {
        var children = new List<RegistryKeyDump>();
        // depth counts the levels still to descend. With 2, the key and its children recurse,
        // while grandchildren get depth 0 and keep their values but no subkeys.
        if (depth > 0)
        {
            foreach (var name in key.GetSubKeyNames())
            {
                using var child = key.OpenSubKey(name);
                if (child is not null)
                {
                    children.Add(DumpKey(child, path + @"\" + name, depth - 1, redactor));
                }
            }
        }

        return new RegistryKeyDump(path, ReadValues(key, redactor), children);
    }

    [SupportedOSPlatform("windows")]
    private static Dictionary<string, object?> ReadValues(RegistryKey key, PathRedactor redactor)
    {
        // Names compare case-insensitively.
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in key.GetValueNames())
        {
            object? raw;
            try
            {
                // DoNotExpandEnvironmentNames keeps expandable strings as stored, such as
                // %SystemRoot%, instead of the local expansion.
                raw = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            }
            catch (Exception exception) when (exception is SecurityException or IOException or UnauthorizedAccessException)
            {
                // A failing value is recorded inline as text rather than dropping the whole key;
                // that text then passes through the string branch and the redactor.
                raw = "<unreadable: " + exception.Message + ">";
            }

            // An empty name is the key's default value. Byte data is capped at 256 bytes, so a
            // 300-byte value becomes "hex:" plus 512 hex digits and "...". DWORD and QWORD values
            // keep their numeric type, and any other type is converted with the invariant culture.
            values[name.Length == 0 ? "(Default)" : name] = raw switch
            {
                string s => redactor.Redact(s),
                string[] arr => arr.Select(redactor.Redact).ToArray(),
                byte[] bytes => "hex:" + Convert.ToHexString(bytes.AsSpan(0, Math.Min(bytes.Length, 256))) + (bytes.Length > 256 ? "..." : string.Empty),
                int i => i,
                long l => l,
                null => null,
                _ => Convert.ToString(raw, CultureInfo.InvariantCulture),
            };
        }

        return values;
    }
}
