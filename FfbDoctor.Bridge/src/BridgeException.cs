namespace FfbDoctor.Bridge;

/// <summary>An error the customer should read as a sentence, not a stack trace.</summary>
public sealed class BridgeException(string message) : Exception(message);
