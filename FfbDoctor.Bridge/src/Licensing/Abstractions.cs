namespace FfbDoctor.Bridge.Licensing;

/// <summary>
/// Platform-specific data protection used to encrypt and decrypt stored data.
/// </summary>
public interface IDataProtector
{
    /// <summary>
    /// Protect output is what gets stored; Unprotect should reverse it.
    /// </summary>
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}

/// <summary>Licence state: None, Full or Suspended.</summary>
public enum LicenceStatus { None, Full, Suspended }
