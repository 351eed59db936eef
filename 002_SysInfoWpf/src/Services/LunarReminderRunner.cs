using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace SysInfoWpf.Services;

/// The widget's side of the reminder feature: one timer, started beside the
/// tooltip refresh, re-reading the shared file so editing it in Settings takes
/// effect inside a minute.
internal static class LunarReminderRunner
{
    private static LunarReminderData _data = new();
    private static DateTime _stamp = DateTime.MinValue;
    private static DispatcherTimer? _timer;
    /// <summary>
    /// Set in Start before any timer or power handler exists, so Tick never sees it null.
    /// </summary>
    private static HashSet<string>? _fired;

    // Self-care reminders (water + movement): timer-only bookkeeping, never
    // written to disk.
    private static readonly Dictionary<HealthKind, DateTime> _healthLast = [];
    private static readonly Dictionary<string, DateTime> _customLast = [];

    public static LunarReminderData Data => _data;

    /// Water cards confirmed today; resets when the day changes.
    private static int _water;
    private static DateTime _waterDay;

    private static string L(string vi, string en) => LanguageManager.IsEnglish ? en : vi;

    /// Shows a health card in the current language.
    internal static void FireHealth(HealthKind k, HealthSettings? settings = null)
    {
        try
        {
            var hs = settings ?? _data.Health ?? new();
            var now = DateTime.Now;
            // The first call of a run, and the first after midnight, reset the water count before
            // the card reads it.
            if (_waterDay != now.Date) { _waterDay = now.Date; _water = 0; }
            var c = HealthLogic.Card(k, now, _water, hs.Get(HealthKind.Water).Times,
                LanguageManager.IsEnglish);
            ReminderCard.ShowHealth(k, c,
                k == HealthKind.Water ? () => _water++ : null,
                hs.Sound, HealthSound.IdFor(k, hs));
        }
        catch (Exception ex) { Diag.Silent("LunarReminders.Health", ex); }
    }

    public static void Start()
    {
        // Repeated calls return here, so the power handler is attached only once.
        if (_timer != null) return;
        _fired = LunarReminderStore.LoadFired();
        Reload(force: true);
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(30)
        };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        // After sleep the timer fires late but in order, which is fine — except
        // a reminder whose minute passed during a long sleep ages past the
        // general grace and is silently lost. Catch up the moment the machine
        // comes back instead of waiting up to 30 s for the next tick.
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            // SystemEvents can raise this off the UI thread, and Tick shows windows, so the call
            // is marshalled to the dispatcher.
            if (e.Mode == PowerModes.Resume)
                Application.Current?.Dispatcher.BeginInvoke(Tick);
        };
        // First tick shortly after start.
        var first = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // Stops itself so it runs once. Without it, the first check would wait the full 30 s
        // interval.
        first.Tick += (_, _) => { first.Stop(); Tick(); };
        first.Start();
    }

    private static void Reload(bool force = false)
    {
        var stamp = LunarReminderStore.LastWrite();
        // The file is re-read only when its write time has changed. Start forces the first load.
        if (!force && stamp == _stamp) return;
        _stamp = stamp;
        _data = LunarReminderStore.Load();
        // A subscriber that throws must not stop the tick that called Reload.
        try { DataChanged?.Invoke(_data); }
        catch (Exception ex) { Diag.Silent("LunarReminders.Changed", ex); }
    }

    /// Fires when the shared file is re-read, so the widget keeps the same
    /// copy of the rules that the Settings tab edits.
    public static Action<LunarReminderData>? DataChanged;

    private static void Tick()
    {
        try
        {
            Reload();
            var now = DateTime.Now;

            // Snoozed reminders first — own file, self-built card, its own
            // due-ness.
            var snoozed = LunarReminderStore.LoadSnoozes();
            if (snoozed.Count > 0)
            {
                var dueSnoozes = ReminderSnoozeLogic.TakeDue(snoozed, now);
                if (dueSnoozes.Count > 0)
                {
                    // The list is written back only when something came due, and before any card
                    // is shown.
                    LunarReminderStore.SaveSnoozes(snoozed);
                    // Built-in health kinds go through FireHealth so water keeps its daily count.
                    // A null Health means a date reminder.
                    foreach (var s in dueSnoozes)
                        if (s.Health == HealthKind.Custom)
                            ReminderCard.ShowHealth(HealthKind.Custom,
                                new(s.Icon, s.Title, s.Body,
                                    L("Đã xong", "Done"), 0),
                                null, _data.Health?.Sound ?? true, null);
                        else if (s.Health != null)
                            FireHealth((HealthKind)s.Health);
                        else ReminderCard.Show(s.Title, s.Body, s.Today, s.Icon);
                }
            }

            // Self-care — its own bookkeeping.
            var health = _data.Health;
            if (health != null && health.AnyEnabled)
            {
                var idleH = HealthEnv.IdleSeconds();
                var busyH = HealthEnv.Busy();
                foreach (var k in HealthLogic.Due(health, _healthLast, now, idleH, busyH))
                    FireHealth(k);
                // Count the enabled one-shots so a fired one can be saved.
                int onceBefore = health.Custom.Count(c => c.Enabled && c.OnceAt != null);
                foreach (var c in HealthLogic.DueCustom(health, _customLast, now, idleH, busyH))
                    ReminderCard.ShowHealth(HealthKind.Custom,
                        HealthLogic.CustomCard(c, LanguageManager.IsEnglish),
                        null, health.Sound, c.Sound);
                // A one-shot that fired: recurring ones re-arm instead.
                if (health.Custom.Count(c => c.Enabled && c.OnceAt != null) != onceBefore)
                {
                    LunarReminderStore.Save(_data);
                    // Records the time of this process's own write, so the next Reload doesn't
                    // treat it as an outside edit and re-read the file.
                    _stamp = LunarReminderStore.LastWrite();
                }
            }

            var due = LunarReminderLogic.Due(_data, now, _fired, LanguageManager.IsEnglish);
            if (due.Count == 0) return;
            foreach (var r in due)
            {
                // The key is recorded in memory before the card is shown, so a card that fails
                // isn't retried every 30 s. The file is written once, after the loop.
                _fired.Add(r.Key);
                ReminderCard.Show(r.Title, r.Body, r.DaysLeft == 0, r.Icon);
            }
            LunarReminderStore.SaveFired(_fired, now.Date);
        }
        catch (Exception ex) { Diag.Silent("LunarReminders.Tick", ex); }
    }
}
