/*
 * Holds the cloud page's bindable state: a folder collection, a status line that starts empty, and
 * the Google Drive details, with both setters storing through Set.
 */
using System.Collections.ObjectModel;
using DiskCleaner.Core;
using DiskCleaner.Core.Cloud;

namespace DiskCleaner;

public sealed class CloudState : Observable
{
    public ObservableCollection<CloudFolder> Folders { get; } = new();

    private string _status = "";
    public string StatusText { get => _status; set => Set(ref _status, value); }

    private GoogleDriveInfo _drive;
    public GoogleDriveInfo GoogleDrive { get => _drive; set => Set(ref _drive, value); }
}
