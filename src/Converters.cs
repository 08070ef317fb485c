/*
 * Holds the WPF value converters that turn enum states and simple values into brushes, visibility
 * or booleans for bindings. The brush converters choose from Palette's static brushes, and each
 * one has a fallback for values it does not recognise. Every converter except InverseBool throws
 * from ConvertBack, so those suit one-way bindings only.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using DiskCleaner.Core;
using DiskCleaner.Core.Health;
using DiskCleaner.Core.Memory;

namespace DiskCleaner;

public sealed class TierBackground : IValueConverter
{
    /// <summary>
    /// Only Safe and Regenerates have colours of their own. Every other Tier, AskFirst included,
    /// gets the alert background, and a value that is not a Tier gets a transparent one.
    /// </summary>
    public object Convert(object value, System.Type t, object p, CultureInfo c) => value is Tier tier
        ? tier switch
        {
            Tier.Safe => Palette.SafeBg,
            Tier.Regenerates => Palette.CautionBg,
            _ => Palette.AlertBg
        }
        : Brushes.Transparent;
    public object ConvertBack(object v, System.Type t, object p, CultureInfo c) => throw new System.NotSupportedException();
}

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

public sealed class SeverityBackground : IValueConverter
{
    /// <summary>
    /// Accepts both HealthStatus and Severity values in one switch. Anything unmatched, including
    /// other members of either enum, falls back to the info background.
    /// </summary>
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

/// Tag text colour by how severe the thing is.
public sealed class SeverityForeground : IValueConverter
{
    /// <summary>
    /// Each enum is checked by type first. An unlisted member of either enum, or any other value,
    /// gets the info ink.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        if (value is HealthStatus h)
        {
            return h switch
            {
                HealthStatus.Good => Palette.SafeInk,
                HealthStatus.Caution => Palette.WarnInk,
                HealthStatus.Bad => Palette.AlertInk,
                _ => Palette.InfoInk,
            };
        }
        if (value is Severity s)
        {
            return s switch
            {
                Severity.Severe => Palette.AlertInk,
                Severity.Heavy => Palette.WarnInk,
                _ => Palette.InfoInk,
            };
        }
        return Palette.InfoInk;
    }

    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// Soft background keyed off the kind of app.
public sealed class KindBackground : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Unlisted kinds and values that are not an AppKind share the neutral background.
        return value is AppKind k
            ? k switch
            {
                AppKind.Helper => Palette.InfoBg,
                AppKind.Background => Palette.SafeBg,
                AppKind.Runtime => Palette.VmBg,
                _ => Palette.NeutralBg,
            }
            : Palette.NeutralBg;
    }

    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// Hide null or an empty string; show otherwise.
public sealed class NullToCollapsed : IValueConverter
{
    /// <summary>
    /// Only null and the zero-length string hide the element; a string made of spaces still shows.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is null or string { Length: 0 } ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// Show something only when a count is more than zero.
public sealed class PositiveToBool : IValueConverter
{
    /// <summary>
    /// Only boxed long and int values are recognised. A positive double or short, and null, all
    /// give false.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => value switch
    {
        long l => l > 0,
        int i => i > 0,
        _ => false,
    };

    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// Flip a boolean visibility.
public sealed class InverseBoolToVis : IValueConverter
{
    /// <summary>
    /// Only a boxed true collapses the element; false, null or any other value leaves it visible.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// Negate a boolean in either direction.
public sealed class InverseBool : IValueConverter
{
    /// <summary>
    /// Values that are not booleans pass through unchanged in both directions, so this converter
    /// can sit on a two-way binding.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => value is bool b ? !b : value;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => value is bool b ? !b : value;
}
