namespace DiskCleaner.Core;

public static class Format
{
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

    /// <summary>Sizes as people read them, 1024-based: "0 B", "840 KB", "1.5 GB".</summary>
    public static string Bytes(long bytes)
    {
        double value = bytes;
        int unit = 0;
        while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        // Whole bytes, and sizes of 100 or more in their unit, need no decimal.
        string number = unit == 0 || Math.Abs(value) >= 100 ? value.ToString("0") : value.ToString("0.#");
        return number + " " + Units[unit];
    }
}
