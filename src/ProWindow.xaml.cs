/*
 * Shows the Pro offer or the license status, and starts a trial, activates or deactivates through
 * Pro.Current. The constructor fills the fixed text, then calls Show with the current mode. Show
 * rebuilds the heading, the status line and every panel's visibility from Pro.Current each time it
 * runs. Every async action goes through Busy, which locks the window, shows the returned message
 * as a notice and calls Show again, so the screen follows the new mode.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DiskCleaner.Core;

namespace DiskCleaner;

/// <summary>Pro trial / activation / deactivation window.</summary>
public partial class ProWindow : Window
{
    const string Price = "$29.99 once, for up to 3 PCs. No subscription.";
    const string Purchase = "https://shop.example/checkout/buy/<product-id>";
    const int TrialDays = 7;

    /// <param name="reason">
    /// Why the user is here, when a Pro feature was just clicked. Shown above
    /// the offer; null opens the plain status screen.
    /// </param>
    public ProWindow(string? reason = null)
    {
        InitializeComponent();
        Title = "Prunable Pro";
        if (reason is {} r) { Reason.Text = r; Reason.Visibility = Visibility.Visible; }
        PriceLine.Text = Price;
        PriceLine.Visibility = PriceLine.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // An empty purchase link leaves the Buy button disabled.
        BuyButton.IsEnabled = Purchase.Length > 0;
        TrialButton.Content = $"_Try it free for {TrialDays} days";
        Show(Pro.Current.Mode);
        // IsVisible is only true once the window is shown, so the check waits for Loaded; the key
        // box gets focus only when activation is still possible.
        Loaded += (_,_) => { if (KeyPanel.IsVisible) KeyBox.Focus(); };
    }

    void Show(ProMode mode)
    {
        var pro = Pro.Current;
        Heading.Text = mode switch
        {
            ProMode.Active  => "Prunable Pro is active",
            ProMode.Trial   => $"Pro trial: {pro.TrialDaysLeft} day{(pro.TrialDaysLeft == 1 ? "" : "s")} left",
            ProMode.Expired => "Your Pro trial has ended",
            _               => "Prunable Pro",
        };
        // Spaces in the formatted size become non-breaking, so the amount cannot wrap across two
        // lines.
        string freed = Format.Bytes(pro.TrialFreedBytes).Replace(' ', '\u00a0');
        bool hasFreed = mode == ProMode.Expired && pro.TrialFreedBytes > 0;
        // A resource reference rather than a fixed brush, so the colour follows theme changes;
        // "Ink" stands out when there is a freed amount or a license to check.
        StatusLine.SetResourceReference(Control.ForegroundProperty,
            hasFreed || pro.LicenseNeedsCheck ? "Ink" : "Muted");
        // Case order matters: a license problem overrides every mode. A trial with no end date
        // falls through to the generic text, because hasFreed needs Expired mode.
        StatusLine.Text = mode switch
        {
            _ when pro.LicenseProblem != null => pro.LicenseProblem
                                + " Enter your key below and press Activate.",
            ProMode.Trial when pro.TrialEnds is {} ends
                            => $"Everything in Pro works until {ends.ToLocalTime():dddd d MMMM}."
                                + (pro.TrialFreedBytes > 0
                                    ? $" So far Prunable has freed {freed}." : "")
                                + " The free edition keeps working afterwards.",
            _ when hasFreed => $"During your trial, Prunable freed {freed}. Pro keeps it that way: weekly maintenance, "
                                + "plus the build-folder, uninstaller and cloud tools. The free edition keeps working.",
            ProMode.Expired => "The free edition keeps working. Pro brings back everything below.",
            ProMode.Active  => "Thank you for buying Pro.",
            _               => "The free edition cleans everything it finds. Pro adds the deeper tools and keeps your drive from filling up again.",
        };

        bool isActive = mode == ProMode.Active;
        FeaturesBox.Visibility = isActive ? Visibility.Collapsed : Visibility.Visible;
        // Computed again here because the constructor's setting ignores the mode; an active
        // license hides the price.
        PriceLine.Visibility = !isActive && PriceLine.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        OfferButtons.Visibility = isActive ? Visibility.Collapsed : Visibility.Visible;
        TrialButton.Visibility = pro.CanStartTrial ? Visibility.Visible : Visibility.Collapsed;
        KeyPanel.Visibility = isActive ? Visibility.Collapsed : Visibility.Visible;
        LicensedPanel.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
        // A null or empty licensee leaves just "This PC is activated." before the advice.
        LicensedText.Text = "This PC is activated"
            + (pro.LicensedTo is {Length:>0} who
                ? ", licensed to " + who + "." : ".")
            + " Moving to a new PC? Deactivate this one first, so the key's activation is free to use there.";
    }

    /// <summary>
    /// Null or empty text hides the notice box and clears any earlier message.
    /// </summary>
    void Notice(string? text)
    {
        NoticeText.Text = text ?? "";
        NoticeBox.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The action returns the message to show, or null to clear it. Show runs in finally, so the
    /// panels are rebuilt even if the action throws.
    /// </summary>
    async Task Busy(Func<Task<string?>> action)
    {
        IsEnabled = false;
        Cursor = System.Windows.Input.Cursors.Wait;
        try { Notice(await action()); }
        finally { IsEnabled = true; Cursor = null; Show(Pro.Current.Mode); }
    }

    void Buy_Click(object sender, RoutedEventArgs e)
        => Unelevated.OpenLink(Purchase);

    async void Trial_Click(object s, RoutedEventArgs e)
        => await Busy(() => Pro.Current.StartTrialAsync());

    async void Activate_Click(object s, RoutedEventArgs e)
    {
        await Busy(() => Pro.Current.ActivateAsync(KeyBox.Text));
        // The key is cleared only after a successful activation, so a rejected key stays in the
        // box to be corrected.
        if (Pro.Current.Mode == ProMode.Active) KeyBox.Clear();
    }

    async void Deactivate_Click(object s, RoutedEventArgs e)
    {
        // No is the default button, and any answer but Yes leaves the license untouched.
        if (MessageBox.Show(this,
                "Deactivate Prunable Pro on this PC? Pro features stop here, and the key's activation becomes free for another PC.",
                "Deactivate this PC", MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await Busy(() => Pro.Current.DeactivateAsync());
    }
}
