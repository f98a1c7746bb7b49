namespace Caldabex.Core;

/// <summary>Ein Postfach-Konto mit Zugangsdaten für Empfang und Versand.</summary>
public sealed class Account
{
	public long Id { get; set; }
	public string Name { get; set; } = "";
	public string Email { get; set; } = "";
	public string DisplayName { get; set; } = "";
	public IncomingProtocol Protocol { get; set; } = IncomingProtocol.Imap;
	public string InHost { get; set; } = "";
	public int InPort { get; set; } = 993;
	public SecureMode InSecurity { get; set; } = SecureMode.SslOnConnect;
	public string InUser { get; set; } = "";
	public string InPassword { get; set; } = "";
	public bool LeaveOnServer { get; set; } = true;
	/// <summary>
	/// Zero together with LeaveOnServer is taken here as no age limit; meaning is set by the
	/// fetching code, not this class.
	/// </summary>
	public int ServerKeepDays { get; set; } = 0;
	public bool UseOAuth { get; set; } = false;
	public string SmtpHost { get; set; } = "";
	public int SmtpPort { get; set; } = 465;
	public SecureMode SmtpSecurity { get; set; } = SecureMode.SslOnConnect;
	public string SmtpUser { get; set; } = "";
	public string SmtpPassword { get; set; } = "";
	public string BccAddress { get; set; } = "";
	public string Signature { get; set; } = "";
	public int Sort { get; set; } = 0;
	/// <summary>SMTP-Zugangsdaten; leer bedeutet: die des Eingangsservers.</summary>
	public string EffectiveSmtpUser => string.IsNullOrEmpty(SmtpUser) ? InUser : SmtpUser;
	/// <summary>
	/// The password falls back exactly like the user, so an empty SMTP password reuses the incoming
	/// one even if SmtpUser is set.
	/// </summary>
	public string EffectiveSmtpPassword => string.IsNullOrEmpty(SmtpPassword) ? InPassword : SmtpPassword;
	/// <summary>
	/// Sending is offered only when an SMTP host is configured; port and credentials are not
	/// checked.
	/// </summary>
	public bool CanSend => !string.IsNullOrWhiteSpace(SmtpHost);
	/// <summary>True when a message row's FolderPath ("accountId/folderId") belongs to this account.</summary>
	public bool Matches(string folderPath) => folderPath.StartsWith(Id + "/", StringComparison.Ordinal);
	/// <summary>The compose window's sender choice: "Display Name <address>", or the bare address.</summary>
	public string DisplayCombo => string.IsNullOrEmpty(DisplayName) ? Email : DisplayName + " <" + Email + ">";
	public override string ToString() => string.IsNullOrEmpty(Name) ? Email : Name;
}
