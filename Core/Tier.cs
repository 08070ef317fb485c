namespace DiskCleaner.Core;

/// <summary>How much care a rule's items need, from none to the most; the rule list sorts by it.</summary>
public enum Tier { Safe, Regenerates, Recoverable, SideEffect, AskFirst, Experimental }
