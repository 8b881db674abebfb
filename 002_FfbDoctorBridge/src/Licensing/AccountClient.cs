namespace FfbDoctor.Bridge.Licensing;

/// <summary>A sign-in the API turned down, with the words the site shows.</summary>
public sealed class SignInRefusedException(string message) : Exception(message);

/// <summary>The account is unreachable, so a seat cannot be changed; nothing in it is.</summary>
public sealed class AccountOfflineException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Nobody connected this machine to an account, or someone disconnected it.</summary>
public sealed class DeviceRevokedException() : Exception("This PC is no longer connected to an account.");
