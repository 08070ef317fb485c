/*
 * Holds the Recommend page's bindable state: the Recommendation collection, plus status, headline,
 * subheadline and hidden text strings that each start empty and are stored through Set.
 */
using System.Collections.ObjectModel;
using DiskCleaner.Core;

namespace DiskCleaner;

/// <summary>The Recommend page's state: the advice and the text around it.</summary>
public sealed class RecommendState : Observable
{
    public ObservableCollection<Recommendation> Items { get; } = new();

    private string _status = "";
    public string StatusText { get => _status; set => Set(ref _status, value); }

    private string _headline = "";
    public string Headline { get => _headline; set => Set(ref _headline, value); }

    private string _sub = "";
    public string SubHeadline { get => _sub; set => Set(ref _sub, value); }

    private string _hiddenText = "";
    public string HiddenText { get => _hiddenText; set => Set(ref _hiddenText, value); }
}
