namespace Caldabex.Core;

/// <summary>Ergebnis eines Mbox-Imports: eingespielte, doppelte und fehlerhafte Nachrichten.</summary>
public sealed record ImportResult(int Imported, int Duplicates, int Failed);
