namespace Caldabex.Core;

/// <summary>Provides discovered account configuration metadata.</summary>
public static partial class AutoConfig
{
    /// <summary>Reports whether discovery succeeded and which source confirmed the config.</summary>
    /// <param name="Found">True when a usable IMAP/SMTP configuration was found.</param>
    /// <param name="Source">Human-readable origin of the config (e.g. "Provider XML autoconfiguration").</param>
    public sealed record Result(bool Found, string Source);
}
