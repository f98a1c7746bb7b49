/*
 * Fields a rule can test; From, being zero, is the default.
 */
namespace Caldabex.Core;

public enum RuleField { From, To, Subject }
