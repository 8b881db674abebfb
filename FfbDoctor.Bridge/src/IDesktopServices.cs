using System;
using System.Threading.Tasks;

namespace FfbDoctor.Bridge;

/// <summary>
/// Small host-side abstraction for the native actions that can be performed
/// without needing to know which host is running.
/// </summary>
public interface IDesktopServices
{
    /// <summary>
    /// Returns a task whose result is nullable, so callers must handle a null folder path.
    /// </summary>
    Task<string?> PickFolderAsync(string title);
    void Reveal(string path);
    void OpenUrl(Uri url);
}
