using Microsoft.AspNetCore.DataProtection;

namespace FfbDoctor.Bridge.Licensing;

/// <summary>
/// Protects what the bridge stores (the device token) with ASP.NET Core data protection: keys kept in a
/// folder of this user's, and on Windows the keys themselves encrypted with DPAPI for this user.
/// </summary>
/// <remarks>
/// A copied token file is useless without the keys folder, and a protected blob from another purpose
/// or another machine fails to unprotect instead of reading as a token.
/// </remarks>
public sealed class MachineDataProtector : IDataProtector
{
    // The purpose string isolates these blobs from anything else protected with the same keys.
    private const string Purpose = "FfbDoctor.Bridge.DeviceToken.v1";

    private readonly Microsoft.AspNetCore.DataProtection.IDataProtector _inner;

    public MachineDataProtector(DirectoryInfo keysFolder)
    {
        ArgumentNullException.ThrowIfNull(keysFolder);
        // A fixed application name: the default one follows the install folder, and an update that
        // moved the program would then no longer read the token it stored.
        _inner = DataProtectionProvider.Create(keysFolder, b => b.SetApplicationName("FFB Doctor")).CreateProtector(Purpose);
    }

    public static DirectoryInfo DefaultKeysFolder() => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FFB Doctor", "keys"));

    public byte[] Protect(byte[] data) => _inner.Protect(data);

    /// <summary>Throws <see cref="System.Security.Cryptography.CryptographicException"/> for data it did not protect.</summary>
    public byte[] Unprotect(byte[] data) => _inner.Unprotect(data);
}
