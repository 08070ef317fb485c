using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using DiskCleaner.Core;

namespace DiskCleaner;

/// <summary>
/// Every tier except Safe and Regenerates, AskFirst included, gets the alert background. A value
/// that is not a Tier gives a transparent one.
/// </summary>
public sealed class TierBackground : IValueConverter
{
    public object Convert(object value, System.Type t, object p, CultureInfo c) => value is Tier tier
        ? tier switch
        {
            Tier.Safe => Palette.SafeBg,
            Tier.Regenerates => Palette.CautionBg,
            _ => Palette.AlertBg
        }
        : Brushes.Transparent;
    /// <summary>
    /// This converter only works one way.
    /// </summary>
    public object ConvertBack(object v, System.Type t, object p, CultureInfo c) => throw new System.NotSupportedException();
}

/// <summary>
/// A value that is not a Tier falls back to the ordinary ink.
/// </summary>
public sealed class TierForeground : IValueConverter
{
    public object Convert(object value, System.Type t, object p, CultureInfo c) => value is Tier tier
        ? tier switch
        {
            Tier.Safe => Palette.SafeInk,
            Tier.Regenerates => Palette.CautionInk,
            _ => Palette.AlertInk
        }
        : Palette.Ink;
    public object ConvertBack(object v, System.Type t, object p, CultureInfo c) => throw new System.NotSupportedException();
}

/// <summary>
/// This accepts values from two enums. Critical and Attention share the alert background, and any
/// other value, null included, gets the info background.
/// </summary>
public sealed class SeverityBackground : IValueConverter
{
    public object Convert(object value, System.Type t, object p, CultureInfo c) => value switch
    {
        DiskCleaner.Core.Health.HealthStatus.Good => Palette.SafeBg,
        DiskCleaner.Core.Health.HealthStatus.Warning => Palette.WarnBg,
        DiskCleaner.Core.Health.HealthStatus.Critical => Palette.AlertBg,
        DiskCleaner.Core.Memory.Severity.Attention => Palette.AlertBg,
        DiskCleaner.Core.Memory.Severity.Watch => Palette.WarnBg,
        _ => Palette.InfoBg
    };
    public object ConvertBack(object v, System.Type t, object p, CultureInfo c) => throw new System.NotSupportedException();
}
