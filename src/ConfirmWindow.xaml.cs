/*
 * Lists the items about to be cleaned, one row per rule, with check boxes for recycling and for a
 * restore point. The constructor builds the rows and any warning notes, then calls Refresh.
 * Refresh rereads the options and updates each row's method, the heading and the button total. A
 * check-box change runs Refresh again. Delete only sets DialogResult, so the caller reads Options
 * after the window closes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DiskCleaner.Core;
using Path = System.IO.Path;

namespace DiskCleaner;

public partial class ConfirmWindow : Window
{
    /// <summary>
    /// Holds one rule's share of the items, sorted largest first.
    /// </summary>
    public sealed class Row : Observable
    {
        private string _method = "";

        public Row(Rule rule, List<CleanupItem> items)
        {
            Rule = rule;
            Items = items.OrderByDescending(i => i.Bytes).ToList();
        }
        public Rule Rule { get; }
        public List<CleanupItem> Items { get; }
        public string CountText => Items.Count == 1 ? "1 item" : $"{Items.Count} items";
        public string SizeText => Items.All(i => i.SizeUnknown)
            ? "varies"
            : Format.Bytes(Items.Sum(i => i.Bytes));
        public string Method { get => _method; private set => Set(ref _method, value); }

        /// <summary>
        /// The three Windows rules named by id get fixed wording whatever the options are. Any
        /// other rule reports whether all, some or none of its items will be recycled, as
        /// Cleaner.WillRecycle decides.
        /// </summary>
        public void Update(CleanOptions options) =>
            Method = Rule.Id switch
            {
                "win.recyclebin" => "Emptied (permanent)",
                "win.dism" => "Cleaned by Windows (DISM)",
                "win.deliveryopt" => "Cleared by Windows",
                _ when Items.All(i => Cleaner.WillRecycle(i, options)) => "Moved to Recycle Bin",
                _ when Items.Any(i => Cleaner.WillRecycle(i, options)) => "Mostly to Recycle Bin",
                _ => "Deleted permanently"
            };
    }

    private readonly List<CleanupItem> _items;
    private readonly List<Row> _rows;

    public ConfirmWindow(List<CleanupItem> items)
    {
        InitializeComponent();
        WindowFit.ToWorkArea(this, 0.9);

        _items = items;
        // Rows follow each rule's CleanOrder, and CategoryIndex breaks ties between rules with the
        // same order.
        _rows = items
            .GroupBy(i => i.Rule)
            .OrderBy(g => g.Key.CleanOrder)
            .ThenBy(g => g.Key.CategoryIndex)
            .Select(g => new Row(g.Key, g.ToList()))
            .ToList();
        Rows.ItemsSource = _rows;

        // The recycle choice appears only when at least one item is in the AskFirst tier, which
        // matches the RecycleAskFirstItems option that the box feeds.
        RecycleBox.Visibility = items.Any(i => i.Rule.Tier == Tier.AskFirst)
            ? Visibility.Visible : Visibility.Collapsed;

        if (Core.SafeMode.Current.IsOn)
        {
            // In safe mode the restore point is forced on and the box cannot be unticked.
            RestoreBox.IsChecked = true;
            RestoreBox.IsEnabled = false;
            if (RestoreBox.Content is System.Windows.Controls.TextBlock tb)
                tb.Text += " Always on in safe mode.";
        }

        // Names are deduplicated: several blocked items can share one BlockedBy string.
        var notes = new List<string>();
        var blocked = items.Where(i => i.BlockedBy != null).ToList();
        if (blocked.Count > 0)
            notes.Add($"{blocked.Count} item(s) will be skipped unless you close " +
                      $"{string.Join(", ", blocked.Select(i => i.BlockedBy!).Distinct())} before pressing Delete.");
        if (!Env.IsAdmin)
        {
            if (items.Any(i => i.Rule.NeedsAdmin))
                notes.Add("Some Windows items need administrator rights and will be skipped.");
        }
        if (items.Any(i => i.Rule.Id == "win.dism"))
            notes.Add("Windows component cleanup (DISM) runs last and can take 5 to 15 minutes.");
        if (notes.Count > 0)
        {
            WarnText.Text = string.Join("\n", notes);
            WarnBox.Visibility = Visibility.Visible;
        }

        Refresh();
    }

    public CleanOptions Options => new()
    {
        RecycleAskFirstItems = RecycleBox.IsChecked == true,
        CreateRestorePoint = RestoreBox.IsChecked == true
    };

    private void Option_Changed(object sender, RoutedEventArgs e)
    {
        // This handler can run while the XAML is still loading, before _rows is set; Refresh also
        // returns early in that case.
        if (IsLoaded || _rows != null)
            Refresh();
    }

    private void Refresh()
    {
        if (_rows == null) return;

        var options = Options;
        foreach (var row in _rows)
            row.Update(options);

        long recycled = _items
            .Where(i => Cleaner.WillRecycle(i, options))
            .Sum(i => i.Bytes);
        // Example: with 300 MB of items, 100 MB of them recycled, 200 MB counts as deleted. The
        // heading names both amounts and the button reads Delete with the 300 MB total. The button
        // reads Move to Recycle Bin only when nothing is deleted and something is recycled.
        long deleted = _items.Sum(i => i.Bytes) - recycled;

        Heading.Text = recycled > 0
            ? $"Delete {Format.Bytes(deleted)} and move {Format.Bytes(recycled)} to the Recycle Bin?"
            : "Permanently delete " + Format.Bytes(deleted) + "?";
        DeleteButton.Content = recycled > 0 && deleted == 0
            ? "Move to Recycle Bin"
            : "Delete " + Format.Bytes(deleted + recycled);
    }

    private void Delete_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
