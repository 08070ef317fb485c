namespace DiskCleaner.Core;

/// <summary>What cleaning a target does: delete a file, a folder, or what a folder holds; or
/// one of the jobs Windows does itself. A Driver target's path is the package's published name.</summary>
public enum TargetKind { File, Folder, FolderContents, RecycleBin, Dism, DeliveryOptimization, Driver }
