/*
 * Builds the list of recommendations from whichever scans have finished: clean-up rules, cloud
 * folders, installed programs, tune-ups, health checks and start-up entries. It then shows a
 * headline summary and handles the act, hide and show-hidden buttons. Each recommendation stores
 * its action as a Func<Task>, so the tab-switching helpers return completed tasks to fit that
 * signature. Hidden keys are kept in MaintenanceSettings, so a rebuild keeps the user's hide
 * choices. BuildRecommendations sets _recommendOverlap before it calls UpdateRecommendSummary,
 * which subtracts that amount from the freeable total.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DiskCleaner.Core;
using DiskCleaner.Core.Programs;
using DiskCleaner.Core.Startup;
using DiskCleaner.Core.Health;
using DiskCleaner.Core.Tuneups;
using DiskCleaner.Core.Cloud;

namespace DiskCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the whole list on each call. A section is added only when its loaded flag is set,
    /// so calling this before every scan finishes just gives a shorter list.
    /// </summary>
    private void BuildRecommendations()
    {
        // The saved hidden keys are read once per rebuild and compared with ordinal
        // (case-sensitive) matching, so a stored key must equal the generated key exactly to stay
        // hidden.
        var hidden = MaintenanceSettings.Load().HiddenRecommendations.ToHashSet(StringComparer.Ordinal);
        // Reset on each rebuild, because the overlap is set further down only when both
        // overlapping items are offered; otherwise a stale value would reduce the total.
        _recommendOverlap = 0;
        var list = new List<Recommendation>();

        // The default priority is the larger of the byte count and the status weight, so a 0-byte
        // Attention item (weight above 1000) still outranks tiny space items. Health keys can
        // always be hidden, even without hideAllowed.
        void Add(string key, string section, string title, string why, string after,
                 long bytes, string pillText, HealthStatus pillStatus, string action,
                 Func<Task> run, bool countsTotal, double? priority = null, bool hideAllowed = false,
                 bool removesWhenDone = false)
            => list.Add(new Recommendation
            {
                Key = key, Section = section, SectionOrder = Order(section), Title = title, Why = why, After = after,
                Bytes = bytes,
                PillText = pillText, PillStatus = pillStatus, ActionText = action, Act = run,
                CountsTowardTotal = countsTotal, Rank = priority ?? Math.Max(bytes, (int)pillStatus * 1000),
                CanHide = hideAllowed || key.StartsWith("health."),
                Hidden = hidden.Contains(key), RemovesWhenDone = removesWhenDone
            });

        // --- Free up space: clean the disk ---------------------------------
        if (_cleanScanned)
        {
            // Only Safe-tier rules that found something are counted, so the "N Safe categories"
            // text counts non-empty rules only.
            var safe = _rules.Where(r => r.Tier == Tier.Safe && r.TotalBytes > 0).ToList();
            long safeBytes = safe.Sum(r => r.TotalBytes);
            // The threshold is 100 MiB (104,857,600 bytes); below it no "Clean caches" item is
            // offered at all.
            if (safeBytes >= 100 * 1024 * 1024)
                Add("space.safe", Space,
                    "Clean caches and temporary files",
                    $"{safe.Count} Safe categories: " +
                    ListOf(safe.OrderByDescending(r => r.TotalBytes).Select(r => r.Title.ToLowerInvariant()), 4),
                    "Nothing you'd notice: all of it is rebuilt automatically when needed.",
                    safeBytes, "Safe", HealthStatus.Safe, "Review and clean…",
                    () => ReviewAndClean(safe.SelectMany(r => r.Items).ToList()), true,
                    hideAllowed: true, removesWhenDone: true);

            // 1L << 30 is 1 GiB. Each large side-effect rule becomes its own item, with the rule
            // id in the key, so hiding one does not hide the others.
            foreach (var rule in _rules.Where(r => r.Tier == Tier.SideEffect && r.TotalBytes >= 1L << 30))
                Add($"space.rule.{rule.Id}", Space, rule.Title, rule.What,
                    "Afterwards: " + rule.After,
                    rule.TotalBytes, "Side effect", HealthStatus.Attention, "Review and clean…",
                    () => ReviewAndClean(rule.Items), true, hideAllowed: true, removesWhenDone: true);

            // The old-builds item comes from the build-output rule and keeps only its folders that
            // have not been modified in 90 days.
            var oldBuilds = _rules.FirstOrDefault(r => r.Id == "dev.buildoutputs");
            if (oldBuilds is not null)
            {
                // The cutoff is in UTC because it is compared with ModifiedUtc; a folder modified
                // 91 days ago is stale, and one modified 89 days ago is not.
                var cutoff = DateTime.UtcNow.AddDays(-90);
                var stale = oldBuilds.Items.Where(i => i.LastUsed.ModifiedUtc < cutoff).ToList();
                long staleBytes = stale.Sum(i => i.Bytes);
                // A trailing backslash is added to each stale folder so the prefix test below
                // matches only paths inside it. For example, "C:\p\target" becomes "C:\p\target\",
                // which matches "C:\p\target\debug" but not "C:\p\target2".
                var stalePaths = stale.Select(i => i.Targets[0].Path.TrimEnd('\\') + "\\").ToList();
                // Bytes of "dev.rusttrim" items that sit inside a stale build folder would
                // otherwise be counted twice in the total. The summary subtracts this amount. It
                // stays 0 unless both the old-builds item below and the Rust trimming item are offered.
                if (staleBytes >= 1L << 30 && list.Any(r => r.Key == "space.rule.dev.rusttrim"))
                    _recommendOverlap = _rules.FirstOrDefault(r => r.Id == "dev.rusttrim")?.Items
                        .Where(i => stalePaths.Any(p =>
                            i.Targets[0].Path.TrimEnd('\\').StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                        .Sum(i => i.Bytes) ?? 0;
                // Uses the same 1 GiB threshold as the overlap check above, so the overlap is only
                // ever non-zero when this item is actually added.
                if (staleBytes >= 1L << 30)
                    Add("space.oldbuilds", Space,
                        "Build folders of projects you haven't built in 90+ days",
                        $"{stale.Count} folder{(stale.Count == 1 ? "" : "s")}, largest " +
                        ListOf(stale.OrderByDescending(i => i.Bytes)
                                    .Select(i => $"{i.Label} ({i.SizeText})"), 3),
                        "Afterwards: " + oldBuilds.After,
                        staleBytes, "Ask first", HealthStatus.Notice, "Review…",
                        () => ReviewAndClean(stale), true, hideAllowed: true, removesWhenDone: true);
            }
        }

        // --- Free up space: cloud -------------------------------------------
        if (_cloudLoaded)
        {
            // Cloud bytes are shown but passed with countsTotal false, so they never add to the
            // "can be freed" headline; the action only opens the Cloud tab.
            long cloudBytes = _cloud.Folders.Sum(f => f.FreeableBytes);
            // 500L << 20 is 500 MiB.
            if (cloudBytes >= 500L << 20)
                Add("space.cloud", Space, "Make old cloud files online-only",
                    $"{Format.Bytes(cloudBytes)} of cloud files unchanged for {CloudAgeDays}+ days are also stored on this PC.",
                    "Afterwards: they stay in the cloud and in File Explorer and download again when opened (internet needed).",
                    cloudBytes, "Side effect", HealthStatus.Attention, "Open Cloud files",
                    () => Jump(CloudTab), false, hideAllowed: true);

            var withBuildOutput = _cloud.Folders.Where(f => f.BuildOutputBytes > 0).ToList();
            long buildBytes = withBuildOutput.Sum(f => f.BuildOutputBytes);
            // Skipped while safe mode is on. The priority of buildBytes × 0.9 ranks it just below
            // a byte-ranked item of the same size; for 2 GiB that is about 1.93 billion.
            if (buildBytes >= 1L << 30 && !SafeMode.Current.IsOn)
                Add("space.cloudbuilds", Space,
                    "Project build output is being synced to the cloud",
                    Format.Bytes(buildBytes) + " of rebuildable build output inside " +
                    string.Join(", ", withBuildOutput.Select(f => $"{f.Root.Provider}\\{f.Name}").Distinct().Take(3)) +
                    ". It uses space on this PC and in your cloud storage.",
                    "Removing it (Clean up › Project build folders) frees both; the next build recreates it. Or keep build output outside the synced folder.",
                    buildBytes, "Ask first", HealthStatus.Notice, "Open in Clean up",
                    () => { Tabs.SelectedItem = CleanTab; RuleList.SelectedItem = _rules.FirstOrDefault(r => r.Id == "dev.buildoutputs"); RuleList.ScrollIntoView(RuleList.SelectedItem); return Task.CompletedTask; },
                    countsTotal: false, priority: buildBytes * 0.9);
        }

        // --- Free up space: programs -----------------------------------------
        if (_programsLoaded)
        {
            // A program with no recorded last use counts as not opened. Unlike the build-folder
            // cutoff, this one uses local time (DateTime.Now).
            var bloat = _programs.Programs.Where(p =>
                p.IsRecommendedRemoval && p.CanUninstall &&
                (p.LastUsed is null || p.LastUsed.Value <= DateTime.Now.AddDays(-90))).ToList();
            // Negative SortBytes values are counted as 0 in the total, so one unknown size cannot
            // lower it.
            if (bloat.Count > 0)
                Add("tidy.bloat", Space,
                    $"Remove {bloat.Count} bloatware app{(bloat.Count == 1 ? "" : "s")}",
                    ListOf(bloat.Select(p => p.Title), 5) + " All marked usually safe to remove and not opened in 90 days.",
                    "Each can be reinstalled from the change list (its Store page or publisher).",
                    bloat.Sum(p => Math.Max(0, p.SortBytes)), "Usually safe", HealthStatus.Safe,
                    "Review in Programs", ShowBloat, false, hideAllowed: true);
            // Only unused programs of at least 200 MiB (200L << 20) are listed, largest first in
            // the text.
            var unused = _programs.Programs.Where(p => p.Unused && p.CanUninstall && p.SortBytes >= 200L << 20).ToList();
            if (unused.Count > 0)
                Add("space.unused", Space,
                    $"{unused.Count} program{(unused.Count == 1 ? "" : "s")} not opened in over 6 months",
                    ListOf(unused.OrderByDescending(p => p.SortBytes)
                                 .Select(p => p.Title + $" ({Format.Bytes(p.SortBytes)})"), 4),
                    "Your call: only you know if you still need them. Uninstalling shows leftovers before removing anything.",
                    unused.Sum(p => p.SortBytes), "Your call", HealthStatus.Attention, "Review in Programs",
                    ShowUnusedPrograms, false, hideAllowed: true);
        }

        // --- Tidy up ---------------------------------------------------------
        if (_tuneupsBasicsLoaded)
        {
            // This snapshot only builds the count and byte total; the action re-reads
            // _tuneups.OldDrivers when clicked, so it reviews the list as it is at that moment.
            var oldDrivers = _tuneups.OldDrivers.ToList();
            if (oldDrivers.Count > 0)
                Add("space.drivers", Space,
                    $"Remove {oldDrivers.Count} old driver version{(oldDrivers.Count == 1 ? "" : "s")}",
                    "Older versions of drivers whose newer version is installed; no device uses them.",
                    "Nothing you'd notice. Each is backed up first and can be put back from the change list.",
                    oldDrivers.Sum(d => d.Bytes), "Safe", HealthStatus.Safe, "Review…",
                    () => ReviewAndClean(_tuneups.OldDrivers.Select(d => d.ToItem()).ToList()), true, hideAllowed: true,
                    removesWhenDone: true);

            // Only environment problems that are pre-selected count as fixable; repeats are all
            // counted.
            int envFixable = _tuneups.EnvProblems.Count(i => i.IsSelected), envRepeats = _tuneups.EnvRepeats.Count;
            // Example: 1 fixable and 2 repeats gives "1 entry points to missing folders; 2
            // repeated." and a priority of 1 × 10 + 2 = 12. With 0 fixable it gives just "2
            // repeated.".
            if (envFixable + envRepeats > 0)
                Add("tidy.env", Tidy, "Repair Path and environment variables",
                    (envFixable > 0 ? $"{envFixable} entr{(envFixable == 1 ? "y points" : "ies point")} to missing folders" : "") +
                    (envFixable > 0 && envRepeats > 0 ? "; " : "") + (envRepeats > 0 ? $"{envRepeats} repeated" : "") + ".",
                    "Nothing that works today changes; each change can be undone.",
                    0, "Safe", HealthStatus.Safe, "Review…", () => Jump(TuneupsTab), true,
                    hideAllowed: true, priority: envFixable * 10 + envRepeats);

            // The key starts with "health.", so the item can always be hidden. The priority is 100
            // plus the size in GB; for example, 250,000,000 bytes gives 100.25. Unsupported
            // runtimes get the Attention pill, others get Tip.
            foreach (var r in _tuneups.Runtimes.Where(r => r.HasAction && r.Unused))
                Add($"health.dotnet{r.Major}", Healthy,
                    $"Uninstall .NET {r.Major}: nothing uses it",
                    r.UsedByText + " " + r.SupportText,
                    "A program that needs it later offers to install it again.",
                    r.Bytes, r.Unsupported ? "No longer updated" : "Unused",
                    r.Unsupported ? HealthStatus.Attention : HealthStatus.Tip,
                    "Uninstall…", () => RemoveRuntime(r), true, hideAllowed: true, priority: 100 + r.Bytes / 1e9,
                    removesWhenDone: true);

            // Offered only when automatic maintenance is off, the Pro unlock is active, and this
            // process runs from the installed copy; the priority of 1 puts it near the bottom.
            if (!_autoEnabled && Pro.Current.IsUnlocked && AutoMaintenance.IsInstalledCopy(Environment.ProcessPath))
                Add("tidy.auto", Tidy, "Turn on weekly automatic maintenance",
                    "Cleans only the Safe categories once a week and warns you when a drive is nearly full.",
                    "A scheduled task, visible in Startup. Turn it off any time.",
                    0, "Optional", HealthStatus.Tip, "Open Tune-ups",
                    () => Jump(TuneupsTab), false, priority: 1, hideAllowed: true);
        }

        // --- The PC's health -------------------------------------------------
        if (_healthLoaded)
            foreach (var h in _health.Items.Where(h => h.Status >= HealthStatus.Attention))
                Add("health." + h.Area + "." + Regex.Replace(h.Title, @"[\d,.]+", "#"),
                    Healthy, h.Title, h.Summary, h.Detail.Length > 0 ? h.Detail : null,
                    0, h.StatusText, h.Status, h.ActionText ?? "", h.Action is null ? null : () => OpenHealthAction(h), false, hideAllowed: true, priority: (int)h.Status * 1000);

        // --- Tidy up ---------------------------------------------------------
        if (_startupLoaded)
        {
            // Only entries whose target file is missing and that can be removed are counted; the
            // priority equals their number.
            var gone = _startup.Items.Where(i => i.FileMissing && i.CanRemove).ToList();
            if (gone.Count > 0)
                Add("tidy.startup", Tidy, $"Remove {gone.Count} start-up entr{(gone.Count == 1 ? "y" : "ies")} for programs that are gone",
                    ListOf(gone.Select(i => i.Name), 4),
                    "Nothing you'd notice: they point at programs that no longer exist. Each can be put back.",
                    0, "Safe", HealthStatus.Safe, "Open Startup", () => Jump(StartupTab), false, priority: gone.Count, hideAllowed: true);
        }

        // The existing collection is cleared and refilled rather than replaced, so
        // _recommend.Items stays the same instance.
        _recommend.Items.Clear();
        foreach (var r in list) _recommend.Items.Add(r);

        // Must run after the list is filled and _recommendOverlap is set, because the summary
        // reads both.
        UpdateRecommendSummary();
        _recommendBuilt = true;
    }

    /// <summary>
    /// Recomputes the headline text from the current Hidden flags; it is called after a rebuild and
    /// after each hide or show toggle.
    /// </summary>
    private void UpdateRecommendSummary()
    {
        var shown = _recommend.Items.Where(r => !r.Hidden).ToList();
        // Only shown Space items that count toward the total are added, then the overlap is
        // subtracted and the result clamped at 0. For example, 3 GiB + 2 GiB with a 1 GiB overlap
        // gives 4 GiB.
        long freeable = Math.Max(0, shown.Where(r => r.Section == Space && r.CountsTowardTotal).Sum(r => r.Bytes) - _recommendOverlap);
        // The number of health issues is the number of shown items in the Healthy section.
        int issues = shown.Count(r => r.Section == Healthy);
        int hidden = _recommend.Items.Count(r => r.Hidden);

        // With nothing freeable (freeable is 0 or less), the headline switches from a byte total to a
        // count of shown items.
        _recommend.Headline = shown.Count == 0
            ? "Nothing to recommend right now"
            : freeable <= 0 ? $"{shown.Count} thing{(shown.Count == 1 ? "" : "s")} worth doing"
                       : $"About {Format.Bytes(freeable)} can be freed";
        // When nothing is shown, the sub-headline tells the user whether hidden items remain or
        // whether nothing was found.
        _recommend.SubHeadline = shown.Count == 0
            ? (hidden > 0 ? "Everything left is hidden." : "This PC is in good shape for everything checked.")
            : $"{shown.Count} recommendation{(shown.Count == 1 ? "" : "s")}"
              + (issues > 0 ? $", {issues} about the PC's health" : "")
              + ". Each says what it's based on and what you'd notice. Nothing is changed until you choose an action and confirm it.";
        // The link text depends on whether hidden items are currently being shown; it is empty
        // when nothing is hidden.
        _recommend.HiddenText = hidden == 0 ? "" : _showHidden ? $"Hide the {hidden} hidden" : $"Show {hidden} hidden";
        // The show-hidden button is collapsed when there is nothing hidden.
        RecommendShowHidden.Visibility = hidden == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// This is async void because it is a button event handler. The recommendation comes from the
    /// button's DataContext; if it has no Act, a fallback is chosen by key, and other keys with no
    /// action do nothing.
    /// </summary>
    private async void RecommendAct_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Recommendation r) return;
        if (r.Act is not null) await r.Act();
        else if (r.Key == "space.cloud") await Jump(CloudTab);
        else if (r.Key == "space.oldbuilds") await JumpToRule("dev.buildoutputs");
        else if (r.Key == "tidy.bloat") await ShowBloat();
        else if (r.Key == "space.unused") await ShowUnusedPrograms();
    }

    /// <summary>
    /// Toggles one item's hidden state and saves it straight away, so the choice survives the next
    /// rebuild.
    /// </summary>
    private void RecommendHide_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Recommendation r) return;
        r.Hidden = !r.Hidden;
        var settings = MaintenanceSettings.Load();
        // Removing the key before re-adding it keeps each key stored at most once, however often
        // the button is toggled.
        settings.HiddenRecommendations.Remove(r.Key);
        if (r.Hidden) settings.HiddenRecommendations.Add(r.Key);
        settings.Save();
        // The view may still be null, hence the null check; refreshing it makes the list
        // re-evaluate which items appear after the flag change.
        _recommendView?.Refresh();
        UpdateRecommendSummary();
    }

    /// <summary>
    /// Only flips whether hidden items are displayed; it does not change any item's Hidden flag or
    /// the saved settings.
    /// </summary>
    private void RecommendShowHidden_Click(object sender, RoutedEventArgs e)
    {
        _showHidden = !_showHidden;
        _recommendView?.Refresh();
        UpdateRecommendSummary();
    }

    /// <summary>Shows a change list for the given items and runs it if confirmed.</summary>
    private async Task ReviewAndClean(List<CleanupItem> items)
    {
        // An empty list or another running action returns at once, without opening the dialog.
        if (items.Count == 0 || AnotherActionRunning()) return;
        var confirm = new ConfirmWindow(items) { Owner = this };
        // ShowDialog returns bool?, so both false and null (closed) cancel; the options chosen in
        // the dialog go to RunClean.
        if (confirm.ShowDialog() != true) return;
        await RunClean(items, confirm.Options);
    }

    /// <summary>
    /// Wraps a synchronous action as a completed task so it can be used where a Func&lt;Task&gt; is
    /// expected.
    /// </summary>
    private static Task Run(Action action) { action(); return Task.CompletedTask; }

    /// <summary>
    /// Joins the first few items and marks truncation. For example, with show 4, five titles give
    /// "a, b, c, d…" and three give "a, b, c."; an empty input gives ".".
    /// </summary>
    private static string ListOf(IEnumerable<string> items, int show)
    {
        var list = items.ToList();
        return string.Join(", ", list.Take(show)) + (list.Count > show ? "…" : ".");
    }

    // Switches to a tab; returns a completed task so it fits the recommendation actions signature.
    private Task Jump(TabItem tab) { Tabs.SelectedItem = tab; return Task.CompletedTask; }

    /// <summary>
    /// Switches to the Clean up tab even if no rule has that id; it selects and scrolls only when
    /// the rule is found.
    /// </summary>
    private Task JumpToRule(string ruleId)
    {
        Tabs.SelectedItem = CleanTab;
        var rule = _rules.FirstOrDefault(r => r.Id == ruleId);
        if (rule is not null) { RuleList.SelectedItem = rule; RuleList.ScrollIntoView(rule); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens Programs with list filter index 1, then runs the bloat "select recommended" handler
    /// with this window as the sender.
    /// </summary>
    private Task ShowBloat()
    {
        Tabs.SelectedItem = ProgramsTab;
        ProgramShow.SelectedIndex = 1;
        BloatSelectRecommended_Click(this, new RoutedEventArgs());
        return Task.CompletedTask;
    }

    /// <summary>
    /// Resets Programs to filter index 0, clears the search and applies sort index 1, so any
    /// earlier search does not hide programs.
    /// </summary>
    private Task ShowUnusedPrograms()
    {
        Tabs.SelectedItem = ProgramsTab;
        ProgramShow.SelectedIndex = 0;
        ProgramSearch.Text = "";
        ProgramSort.SelectedIndex = 1;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Open the relevant tab for a health issue, scrolled to or filtered by the affected item when possible,
    /// instead of dumping the user on the tab with no indication of what was flagged.
    /// </summary>
    private Task OpenHealthAction(HealthItem h)
    {
        // A Programs action with a named subject filters the list to that name; every other action
        // goes to HealthAction.
        if (h.Action == "tab:Programs" && !string.IsNullOrEmpty(h.Subject))
        {
            Tabs.SelectedItem = ProgramsTab;
            ProgramShow.SelectedIndex = 0;
            ProgramSearch.Text = h.Subject;
            return Task.CompletedTask;
        }
        HealthAction(h);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each call adds another handler, so calling this more than once would run ApplyMode
    /// repeatedly.
    /// </summary>
    private void InitSafeMode()
    {
        // Reacts only to changes of IsOn and ignores other property notifications.
        SafeMode.Current.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(SafeMode.IsOn)) ApplyMode(); };
    }
}
