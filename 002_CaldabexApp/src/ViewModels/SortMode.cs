namespace Caldabex.App.ViewModels;

/// <summary>How the message list is ordered.</summary>
public enum SortMode { Subject, From, Date, Thread }
