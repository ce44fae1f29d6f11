/*
 * Drives the NightNight window through xUnit facts that reach its private controls by reflection,
 * one test at a time. Each test instance builds and shows a fresh form and starts a timer that
 * records and closes any message box. No message loop runs, so DoEvents is called by hand to
 * process the form's events. Get, Click, Pick, Selected and Text find controls by field name,
 * while WaitFor and Pump poll until a condition holds or time runs out. Wake requests are read
 * back through the preloaded SetThreadExecutionState, which the constructor resets to 0 so
 * LastState reflects only the current test.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test shows the real NightNight form and drives it through its own controls, reached by reflection.
// Run with LD_PRELOAD naming stubs/libkernel32.so, as the README's test command does.
public class NightNightTests : IDisposable
{
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    /// <summary>
    /// Refusal's result is compared to this by equality, so the wording must match the program's
    /// message exactly.
    /// </summary>
    private const string PastRefusal = "Cannot set a shutdown for the current time or a time in the past.";

    /// <summary>
    /// Captured before the form is built, so a test that crosses a minute boundary can still accept
    /// the time the pickers showed at start.
    /// </summary>
    private readonly DateTime opened = DateTime.Now;
    private readonly NightNight form = new NightNight();
    private readonly System.Windows.Forms.Timer boxCloser = new System.Windows.Forms.Timer();
    /// <summary>
    /// Written by boxCloser's tick and cleared by Refusal before each click; it stays null if no
    /// box appeared.
    /// </summary>
    private string refusal;

    static NightNightTests()
    {
        // The shutdown stand-in lies beside the preloaded kernel32 stand-in; the real command is never reached.
        string stubs = Path.GetDirectoryName(Environment.GetEnvironmentVariable("LD_PRELOAD"));
        // The static constructor runs once, before any instance, so every test's form sees this
        // PATH. LD_PRELOAD must name a file path, or GetDirectoryName yields nothing useful.
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public NightNightTests()
    {
        // Clears any value left by an earlier test.
        SetThreadExecutionState(0);
        // Closes any warning box the program shows, keeping its message, so that no test waits on it.
        boxCloser.Interval = 100;
        boxCloser.Tick += delegate
        {
            // The box's type is not public, so it is matched by runtime type name, and its text is
            // read from a non-public field.
            Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
            if (box == null) return;
            refusal = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.Close();
        };
        // A modal message box runs its own message loop, so these ticks still fire while the click
        // that opened it is blocked, and that click then returns.
        boxCloser.Start();
        form.Show();
        // Lets the newly shown form handle its pending messages before a test touches its
        // controls.
        Application.DoEvents();
    }

    public void Dispose()
    {
        boxCloser.Dispose();
        // A test may already have closed the form, so Close is skipped in that case, but Dispose
        // still runs.
        if (!form.IsDisposed) form.Close();
        form.Dispose();
    }

    private T Get<T>(string field)
    {
        // A wrong or renamed field makes GetField return null, so the test fails here with an
        // exception instead of passing.
        return (T)typeof(NightNight).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    private void Click(string button) { Get<Button>(button).PerformClick(); }

    /// <summary>
    /// Setting SelectedIndex raises the box's change event, as a user's pick would.
    /// </summary>
    private void Pick(string box, int index) { Get<ComboBox>(box).SelectedIndex = index; }

    private string Selected(string box) { return Get<ComboBox>(box).SelectedItem.ToString(); }

    private string Text(string control) { return Get<Control>(control).Text; }

    // The stand-in returns the state the program set last; 0 is left in its place.
    private static uint LastState() { return SetThreadExecutionState(0); }

    private static void WaitFor(Func<bool> done, int seconds)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            // Fails with "timed out" once the deadline passes while done is still false. Each pass
            // processes messages so the form's timers run, then sleeps 20 ms.
            Assert.True(DateTime.Now < end, "timed out");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    private static void Pump(int milliseconds)
    {
        DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
        // The timeout is the whole seconds plus one: 600 ms gives 1 s and 2000 ms gives 3 s, so
        // the end time is always reached before the timeout.
        WaitFor(() => DateTime.Now > end, milliseconds / 1000 + 1);
    }

    private void AssertMode(bool clock)
    {
        Assert.Equal(clock ? "Shut down at:" : "Shut down in:", Text("heading"));
        Assert.Equal(clock ? "Mode: Clock" : "Mode: Timer", Text("modeButton"));
        Assert.Equal(clock, Get<Panel>("clockPanel").Visible);
        Assert.Equal(!clock, Get<Panel>("timerPanel").Visible);
    }

    private void SetClock(DateTime time)
    {
        // Month and day indexes are one less than their values, so both lists start at 1.
        Pick("monthBox", time.Month - 1);
        Pick("dayBox", time.Day - 1);
        // The hour list runs 1 to 12: hour 1 maps to (1+11)%12=0, hours 0 and 12 both map to 11
        // ("12"), and hour 13 maps to 0, with AM/PM set below.
        Pick("hourBox", (time.Hour + 11) % 12);
        Pick("minuteBox", time.Minute);
        // Each click flips AM/PM, so the button is clicked only when it shows the wrong half.
        if (Text("ampmButton") != (time.Hour >= 12 ? "PM" : "AM")) Click("ampmButton");
    }

    // Arms for the next clock minute that leaves more than the warning's 10 seconds.
    private void ArmSoon()
    {
        DateTime now = DateTime.Now;
        // Moves ahead one minute if at least 12 seconds of the current minute remain, otherwise
        // two. At 10:15:47 the target is 10:16:00, 13 s away. At 10:15:50 it is 10:17:00.
        // AddMinutes carries over into the next hour or day.
        SetClock(now.Date.AddHours(now.Hour).AddMinutes(now.Minute + (now.Second < 48 ? 1 : 2)));
        Click("setButton");
        Assert.Equal("Cancel", Text("setButton"));
    }

    // Clicks Set Shutdown and returns the message of the warning box it shows.
    private string Refusal()
    {
        refusal = null;
        Click("setButton");
        Assert.Equal("Set Shutdown", Text("setButton"));
        // A refused arm must leave no wake request set.
        Assert.Equal(0u, LastState());
        return refusal;
    }

    [Fact]
    public void StartsInClockModeAtTheCurrentTime()
    {
        DateTime now = DateTime.Now;
        Assert.Equal("Night-Night", form.Text);
        AssertMode(true);
        string shown = Selected("monthBox") + " " + Selected("dayBox") + " " + Selected("hourBox") + ":"
            + Selected("minuteBox") + " " + Text("ampmButton");
        Func<DateTime, string> format = t => t.ToString("MMMM d h:mm ", CultureInfo.CurrentCulture) + (t.Hour >= 12 ? "PM" : "AM");
        // Either the opening minute or the current one is accepted, in case the minute changed
        // between them.
        Assert.Contains(shown, new[] { format(opened), format(now) });
        foreach (string box in new[] { "timerYearsBox", "timerMonthsBox", "timerDaysBox", "timerHoursBox", "timerMinutesBox" })
            Assert.Equal("0", Selected(box));
        Assert.Contains(form.Controls.Cast<Control>(), c => c.Text == "10 Second Shutdown Warning:");
        Assert.Equal("On", Text("warningToggle"));
        Assert.Equal("Set Shutdown", Text("setButton"));
    }

    [Fact]
    public void ModeButtonSwitchesBetweenClockAndTimer()
    {
        Click("modeButton");
        AssertMode(false);
        Click("modeButton");
        AssertMode(true);
    }

    [Fact]
    public void ArmsAtAClockTimeWith12AmAsHour0And12PmAsHour12()
    {
        // The next midnight is picked as 12 AM. After Cancel, flipping to PM arms 12:00 that same
        // day.
        DateTime midnight = DateTime.Today.AddDays(1);
        SetClock(midnight);
        Click("setButton");
        Assert.Equal("Cancel", Text("setButton"));
        Assert.Equal(midnight, Get<DateTime>("target"));
        Click("setButton");
        Click("ampmButton");
        Click("setButton");
        Assert.Equal(midnight.AddHours(12), Get<DateTime>("target"));
    }

    [Fact]
    public void RefusesTheCurrentMinuteAndAPastClockTime()
    {
        // At start the pickers show the current minute, and that minute is refused as the present.
        Assert.Equal(PastRefusal, Refusal());
        SetClock(DateTime.Today);
        Assert.Equal(PastRefusal, Refusal());
    }

    [Fact]
    public void DayListFollowsTheMonthAndYearAndClampsTheDay()
    {
        DateTime now = DateTime.Now;
        Pick("monthBox", 1);
        // February is expected in next year once the current month is past February, so a month
        // earlier in the year than now counts as next year.
        Assert.Equal(DateTime.DaysInMonth(now.Month > 2 ? now.Year + 1 : now.Year, 2), Get<ComboBox>("dayBox").Items.Count);
        Pick("monthBox", 0);
        // January 31 is chosen first. Switching to April, which has 30 days, shrinks the list and
        // clamps the day to 30.
        Pick("dayBox", 30);
        Pick("monthBox", 3);
        Assert.Equal(30, Get<ComboBox>("dayBox").Items.Count);
        Assert.Equal("30", Selected("dayBox"));
    }

    [Fact]
    public void ArmsAfterATimerAndRefusesZero()
    {
        Click("modeButton");
        // With every timer box at 0, arming is refused with this message.
        Assert.Equal("Choose at least 1 minute.", Refusal());
        Pick("timerMinutesBox", 1);
        Click("setButton");
        Assert.Equal("Cancel", Text("setButton"));
        Assert.Equal("00:01:00", Text("countdownLabel"));
    }

    [Fact]
    public void CountsDownPastADayAndCancelEnablesThePickers()
    {
        Click("modeButton");
        Pick("timerDaysBox", 1);
        Pick("timerHoursBox", 2);
        Pick("timerMinutesBox", 3);
        Click("setButton");
        Assert.Equal("1d 02:03:00", Text("countdownLabel"));
        // Waits up to 3 s for the first one-second tick to update the countdown text.
        WaitFor(() => Text("countdownLabel") == "1d 02:02:59", 3);
        Assert.Equal("Cancel", Text("setButton"));
        // While armed, both panels and the mode button are disabled, so the target can't change
        // during the countdown.
        Assert.False(Get<Panel>("clockPanel").Enabled || Get<Panel>("timerPanel").Enabled || Get<Button>("modeButton").Enabled);
        Click("setButton");
        Assert.Equal("", Text("countdownLabel"));
        Assert.Equal("Set Shutdown", Text("setButton"));
        Assert.True(Get<Panel>("clockPanel").Enabled && Get<Panel>("timerPanel").Enabled && Get<Button>("modeButton").Enabled);
    }

    [Fact]
    public void KeepsTheSystemAwakeWhileArmed()
    {
        Click("modeButton");
        Pick("timerMinutesBox", 1);
        Click("setButton");
        // These are the Windows ES_CONTINUOUS | ES_SYSTEM_REQUIRED flags. After Cancel,
        // ES_CONTINUOUS alone drops the request.
        Assert.Equal(0x80000001u, LastState());
        Click("setButton");
        Assert.Equal(0x80000000u, LastState());
    }

    [Fact]
    public void RunsShutdownOnceAtZero()
    {
        string log = Path.GetTempFileName();
        // Set before arming, so the shutdown command found on PATH writes its command line to this
        // file, which is checked below.
        Environment.SetEnvironmentVariable("NIGHTNIGHT_SHUTDOWN_LOG", log);
        ArmSoon();
        // The 75 s limit covers ArmSoon's furthest target, about 72 seconds ahead.
        WaitFor(() => Text("countdownLabel") == "Shutting down...", 75);
        Assert.Equal("Set Shutdown", Text("setButton"));
        Assert.Equal(0x80000000u, LastState());
        // Pumps for two more seconds, then requires exactly one logged line, which shows the
        // command ran only once.
        Pump(2000);
        Assert.Equal(new[] { "shutdown /s /f /t 0" }, File.ReadAllLines(log));
        File.Delete(log);
    }

    [Fact]
    public void WarnsInTheLastTenSecondsAndItsCancelOrCloseDisarms()
    {
        ArmSoon();
        WaitFor(() => Get<Form>("warningPopup") != null, 75);
        // The popup appears in the final ten seconds. By the time of this check the count may
        // already have dropped, but not to 1.
        Assert.Matches("^The PC will shut down in: ([2-9]|10) seconds$", Text("warningPopupText"));
        Click("warningToggle");
        Assert.Equal("Off", Text("warningToggle"));
        // Turning the warning off closes the popup within this wait but leaves the shutdown armed.
        Pump(600);
        Assert.Null(Get<Form>("warningPopup"));
        Assert.Equal("Cancel", Text("setButton"));
        Click("warningToggle");
        Assert.Equal("On", Text("warningToggle"));
        WaitFor(() => Get<Form>("warningPopup") != null, 2);
        Button cancel = Get<Form>("warningPopup").Controls.OfType<Button>().Single();
        Assert.Equal("Cancel Shutdown", cancel.Text);
        cancel.PerformClick();
        Assert.Equal("Set Shutdown", Text("setButton"));
        Assert.Null(Get<Form>("warningPopup"));
        Assert.Equal(0x80000000u, LastState());

        // Armed again for the same minute: closing the popup by its title bar disarms as well.
        Click("setButton");
        // The clock is still set to a minute in the future, so arming succeeds again. The wait
        // targets the singular "1 second" text, the last count before zero.
        WaitFor(() => Text("warningPopupText") == "The PC will shut down in: 1 second", 12);
        // The popup is closed directly rather than through its button.
        Get<Form>("warningPopup").Close();
        Assert.Equal("Set Shutdown", Text("setButton"));
        Assert.Equal(0x80000000u, LastState());
    }

    [Fact]
    public void ClosingTheWindowWhileArmedCancelsTheShutdown()
    {
        Click("modeButton");
        Pick("timerMinutesBox", 1);
        Click("setButton");
        form.Close();
        Assert.Equal(0x80000000u, LastState());
        // The countdown timer must stop when the window closes, so nothing fires afterwards.
        Assert.False(Get<System.Windows.Forms.Timer>("ticker").Enabled);
    }
}
