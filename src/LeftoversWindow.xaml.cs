/*
 * Shows what an uninstaller left behind, sorted and grouped by how sure the evidence is, and lets
 * the user tick the items to remove. Each tick runs Refresh, which recounts the ticked items from
 * their IsSelected flags and updates the Remove button's caption and enabled state. Pressing
 * Remove only closes the dialog with DialogResult true, so the choices are read from the items'
 * IsSelected flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DiskCleaner.Core;
using DiskCleaner.Core.Programs;

namespace DiskCleaner;

/// <summary>
/// Lists what an uninstaller left behind and lets the user pick what to remove.
/// </summary>
public partial class LeftoversWindow : Window
{
    private readonly List<Leftover> _items;

    public LeftoversWindow(string programName, List<Leftover> items)
    {
        InitializeComponent();
        WindowFit.ToWorkArea(this, 0.9);

        // By evidence, then the biggest of each kind first.
        _items = items.OrderBy(i => i.Evidence).ThenByDescending(i => i.Bytes).ToList();
        Heading.Text = $"{programName} left {_items.Count} thing(s) behind";

        // Groups follow EvidenceText, and the view adds each group in the order its first item
        // appears, so the evidence sort above also sets the order of the headings.
        var view = new ListCollectionView(_items);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Leftover.EvidenceText),
            new EvidenceHeading()));
        Items.ItemsSource = view;

        // Called once here so the button starts with the right caption and state before any click,
        // including when some items arrive already selected.
        Refresh();
    }

    private void Item_Click(object sender, RoutedEventArgs e) => Refresh();

    private void Refresh()
    {
        var chosen = _items.Where(i => i.IsSelected).ToList();
        var bytes = chosen.Sum(i => i.Bytes);
        // Three ticked items totalling 2048 bytes give "Remove 3 item(s)" followed by the
        // formatted size; if their sizes add up to 0, the size part is left off.
        RemoveButton.Content = chosen.Count == 0
            ? "Remove selected"
            : $"Remove {chosen.Count} item(s)" + (bytes > 0 ? " (" + Format.Bytes(bytes) + ")" : "");
        RemoveButton.IsEnabled = chosen.Count > 0;
    }

    private void Remove_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private sealed class EvidenceHeading : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Any other text, including null, gets the information heading.
        /// </summary>
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
            => (value as string) switch
            {
                "Certain" => "Certain: points into the removed program",
                "Likely" => "Likely: named after the program",
                _ => "For your information (not removed from here)",
            };
        public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c)
            => throw new NotSupportedException();
    }
}
