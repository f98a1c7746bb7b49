/*
 * Account setting choices for incoming protocol and connection security, each including None.
 */
namespace Caldabex.Core;

public enum IncomingProtocol { Imap, Pop3, None }
public enum SecureMode { Auto, SslOnConnect, StartTls, None }
