/*
 * Opens a named shared memory block read-only and copies its first bytes into caller buffers.
 * TryOpen maps the block and builds the view, Size caps the readable width at 1 MiB, and Read
 * copies from offset 0.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.Versioning;

namespace FfbDoctor.Core.Telemetry;

/// <summary>
/// A shared memory block opened read-only by name. Blocks bigger than a megabyte are
/// read at their first megabyte.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSharedMemoryView : ISharedMemoryView
{
    private const long MaxBytes = 1024 * 1024;

    private readonly MemoryMappedFile _file;
    private readonly MemoryMappedViewAccessor _view;

    private WindowsSharedMemoryView(string name, MemoryMappedFile file, MemoryMappedViewAccessor view)
    {
        Name = name;
        _file = file;
        _view = view;
        // Taking the minimum keeps the int cast in range: a 4 MiB view gives Size 1048576.
        Size = (int)Math.Min(view.Capacity, MaxBytes);
    }

    public string Name { get; }

    public int Size { get; }

    /// <summary>Null when the block is not mapped (game not running); the error otherwise.</summary>
    public static WindowsSharedMemoryView? TryOpen(string name, out string? error)
    {
        error = null;
        MemoryMappedFile? file = null;
        try
        {
            file = MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.Read, HandleInheritability.None);
            // Size 0 maps the whole block from offset 0.
            var view = file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            return new WindowsSharedMemoryView(name, file, view);
        }
        catch (FileNotFoundException)
        {
            // Releases the file when view creation fails after OpenExisting succeeded.
            file?.Dispose();
            return null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            file?.Dispose();
            error = ex.Message;
            return null;
        }
    }

    public void Read(byte[] buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // Copies min(buffer length, Size) bytes; any bytes past that in the buffer stay unchanged.
        _view.ReadArray(0, buffer, 0, Math.Min(buffer.Length, Size));
    }

    public void Dispose()
    {
        // The view goes before the file it was created from.
        _view.Dispose();
        _file.Dispose();
    }
}
