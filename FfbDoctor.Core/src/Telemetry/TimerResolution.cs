using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace FfbDoctor.Core.Telemetry;

/// <summary>
/// Raises the process timer resolution to 1 ms for the scope, so the Thread.Sleep in the
/// sampling loops keeps short poll intervals instead of rounding them up to the default
/// clock interval.
/// </summary>
public sealed class TimerResolution : IDisposable
{
    private readonly bool _active;

    private TimerResolution(bool active) => _active = active;

    /// <summary>No-op off Windows.</summary>
    public static TimerResolution OneMillisecond()
        => !OperatingSystem.IsWindows() ? new TimerResolution(false) : new TimerResolution(NativeMethods.timeBeginPeriod(1) == 0);

    public void Dispose()
    {
        if (_active && OperatingSystem.IsWindows())
        {
            NativeMethods.timeEndPeriod(1);
        }
    }

    [SupportedOSPlatform("windows")]
    private static class NativeMethods
    {
        [DllImport("winmm.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern uint timeBeginPeriod(uint uPeriod);

        [DllImport("winmm.dll", ExactSpelling = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern uint timeEndPeriod(uint uPeriod);
    }
}
