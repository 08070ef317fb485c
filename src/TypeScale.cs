/*
 * Sets the named font-size resources from the Windows text scale setting and reapplies them when
 * it changes. Install writes the sizes once, then subscribes to preference changes and sends each
 * reapply through the application dispatcher.
 */
using System;
using Microsoft.Win32;
using System.Windows;

namespace DiskCleaner
{
    public static class TypeScale
    {
        /// <summary>
        /// Base sizes in pixels at the default text scale.
        /// </summary>
        private static readonly (string Key, double Px)[] Ramp =
        {
            ("TextCaption", 12), ("TextBody", 13), ("TextTitle", 15),
            ("TextHeading", 20), ("TextDisplay", 22),
        };

        /// <summary>Windows' "Make text bigger" factor: 1.0 at the default text size.</summary>
        public static double Factor { get; private set; } = 1;

        /// <summary>Scale the type ramp and keep following OS changes.</summary>
        public static void Install(ResourceDictionary resources)
        {
            Apply(resources);
            SystemEvents.UserPreferenceChanged += (_, e) =>
            {
                if (e.Category is UserPreferenceCategory.Accessibility
                    or UserPreferenceCategory.General
                    or UserPreferenceCategory.Window)
                {
                    // The event can arrive off the UI thread, so the resources are updated through
                    // the dispatcher; with no running application nothing happens.
                    Application.Current?.Dispatcher.BeginInvoke(() => Apply(resources));
                }
            };
        }

        static void Apply(ResourceDictionary resources)
        {
            Factor = ReadFactor();
            foreach (var (key, px) in Ramp)
                resources[key] = Math.Round(px * Factor, 1);
        }

        static double ReadFactor()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser
                    .OpenSubKey(@"Software\Microsoft\Accessibility");
                // The value is a percentage; only 100 to 225 is accepted, e.g. 150 gives 1.5, and
                // anything else or a missing key gives 1.
                return key?.GetValue("TextScaleFactor") is int p && p is >= 100 and <= 225
                    ? p / 100d : 1;
            }
            catch { return 1; }
        }

    }
}
