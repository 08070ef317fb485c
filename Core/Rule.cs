namespace DiskCleaner.Core;

/// <summary>One category of things to clean: what it is, what finds it, and what it found.</summary>
public sealed class Rule : Observable
{
    public string Id { get; init; } = "";
    /// <summary>One of RuleCatalog.Categories.</summary>
    public string Category { get; init; } = "";
    public int CategoryIndex => Array.IndexOf(RuleCatalog.Names, Category);
    /// <summary>Cleaned in this order: the Recycle Bin first, before anything is moved into it,
    /// the other jobs Windows does itself last, DISM the very last.</summary>
    public int CleanOrder { get; init; }
    public Tier Tier { get; init; }
    public string Title { get; init; } = "";
    /// <summary>What it holds, in one sentence.</summary>
    public string What { get; init; } = "";
    /// <summary>What you'd notice afterwards, in one sentence.</summary>
    public string After { get; init; } = "";
    /// <summary>Slow to find; the quick snapshot skips it.</summary>
    public bool Heavy { get; init; }
    public bool NeedsAdmin { get; init; }
    public Func<ScanContext, IEnumerable<CleanupItem>> Discover { get; init; } = _ => [];

    /// <summary>A new list whenever the items change, so a bound list shows the change.</summary>
    public List<CleanupItem> Items { get; private set; } = new();

    /// <summary>Raised when any item's tick changes, IsChecked included.</summary>
    public event EventHandler? SelectionChanged;

    public void SetItems(IEnumerable<CleanupItem> items)
    {
        var list = items.ToList();
        foreach (var item in list) item.Rule = this;
        ItemsChanged(list);
    }

    public void RemoveItems(Predicate<CleanupItem> predicate) =>
        ItemsChanged(Items.Where(i => !predicate(i)).ToList());

    private bool _bulk;

    /// <summary>Every item is ticked; setting it ticks or unticks them all.</summary>
    public bool IsChecked
    {
        get => Items.Count > 0 && Items.All(i => i.IsSelected);
        set
        {
            // One SelectionChanged for the whole change, not one per item.
            _bulk = true;
            try { foreach (var item in Items) item.IsSelected = value; }
            finally { _bulk = false; }
            ItemSelectionChanged();
        }
    }

    public int SelectedCount => Items.Count(i => i.IsSelected);
    public long SelectedBytes => Items.Where(i => i.IsSelected).Sum(i => i.CountedBytes);
    public long TotalBytes => Items.Sum(i => i.CountedBytes);
    /// <summary>The rule's size in the list; "varies" when no item's size can be known ahead.</summary>
    public string SizeText => Items.Count > 0 && Items.All(i => i.SizeUnknown) ? "varies" : Format.Bytes(TotalBytes);

    internal void ItemSelectionChanged()
    {
        if (_bulk) return;
        RaiseSelection();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ItemsChanged(List<CleanupItem> items)
    {
        Items = items;
        Raise(nameof(Items));
        Raise(nameof(TotalBytes));
        Raise(nameof(SizeText));
        RaiseSelection();
    }

    private void RaiseSelection()
    {
        Raise(nameof(IsChecked));
        Raise(nameof(SelectedCount));
        Raise(nameof(SelectedBytes));
    }
}
