/*
 * A Windows Forms window that schedules a forced shutdown of the PC, either at a chosen month, day
 * and 12-hour time (clock mode) or after a chosen span from now (timer mode). Arm turns the combo
 * box choices into the target DateTime, asks Windows to keep the system awake, and starts a 250 ms
 * timer. Each Tick redraws the countdown, and once the target passes it disarms and runs the
 * shutdown command. In the last WarningSeconds seconds, if warnings are on, a topmost popup counts
 * down and lets the user cancel. Disarm is the shared teardown, and closing the main window calls
 * it when armed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public class NightNight : Form
{
    /// <summary>
    /// Called with ES_CONTINUOUS | ES_SYSTEM_REQUIRED while armed so the system does not sleep, and
    /// with ES_CONTINUOUS alone in Disarm to drop that request.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint esFlags);

    private const uint ES_CONTINUOUS = 0x80000000;
    private const uint ES_SYSTEM_REQUIRED = 0x00000001;
    /// <summary>
    /// Drives both the prompt text beside the toggle and the threshold in Tick at which the popup
    /// appears.
    /// </summary>
    private const int WarningSeconds = 10;

    private readonly Label heading = new Label();
    private readonly Button modeButton = new Button();
    private readonly Panel clockPanel = new Panel();
    private readonly ComboBox monthBox = new ComboBox();
    private readonly ComboBox dayBox = new ComboBox();
    private readonly ComboBox hourBox = new ComboBox();
    private readonly ComboBox minuteBox = new ComboBox();
    private readonly Button ampmButton = new Button();
    private readonly Panel timerPanel = new Panel();
    private readonly ComboBox timerYearsBox = new ComboBox();
    private readonly ComboBox timerMonthsBox = new ComboBox();
    private readonly ComboBox timerDaysBox = new ComboBox();
    private readonly ComboBox timerHoursBox = new ComboBox();
    private readonly ComboBox timerMinutesBox = new ComboBox();
    private readonly Button setButton = new Button();
    private readonly Label countdownLabel = new Label();
    private readonly Button warningToggle = new Button();
    private readonly Timer ticker = new Timer();
    /// <summary>
    /// Non-null only while the popup is open; FormClosed uses it to tell a user close from a close
    /// made by CloseWarningPopup.
    /// </summary>
    private Form warningPopup;
    private Label warningPopupText;

    private bool clockMode = true;
    private bool isPm;
    private bool armed;
    /// <summary>
    /// Set only by a successful Arm and read by Tick.
    /// </summary>
    private DateTime target;
    private bool warningEnabled = true;

    public NightNight()
    {
        Text = "Night-Night";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(470, 214);
        Font = new Font("Segoe UI", 10f);

        heading.SetBounds(16, 16, 300, 24);
        heading.Font = new Font("Segoe UI", 11.0f, FontStyle.Bold);
        Controls.Add(heading);

        modeButton.SetBounds(344, 12, 110, 30);
        modeButton.Click += delegate { SetMode(!clockMode); };
        Controls.Add(modeButton);

        clockPanel.SetBounds(16, 52, 440, 56);
        // Only the first 12 names are added, so monthBox.SelectedIndex + 1 is the month number.
        string[] months = CultureInfo.CurrentCulture.DateTimeFormat.MonthNames;
        for (int m = 0; m < 12; m++) monthBox.Items.Add(months[m]);
        AddLabeledCombo(clockPanel, "Month", monthBox, 0, 110);
        // Registered before LoadCurrentTime runs, so setting the month there fills dayBox before
        // its index is set.
        monthBox.SelectedIndexChanged += delegate { FillDays(); };
        AddLabeledCombo(clockPanel, "Day", dayBox, 116, 56);
        // Items "1" to "12", so index 11 means 12 o'clock.
        for (int h = 1; h <= 12; h++) hourBox.Items.Add(h.ToString());
        AddLabeledCombo(clockPanel, "Hour", hourBox, 182, 56);
        Label colon = new Label();
        colon.Text = ":";
        colon.SetBounds(240, 26, 12, 24);
        clockPanel.Controls.Add(colon);
        for (int mi = 0; mi < 60; mi++) minuteBox.Items.Add(mi.ToString("00"));
        AddLabeledCombo(clockPanel, "Minute", minuteBox, 254, 60);
        AddCaption(clockPanel, "AM/PM", 322, 60);
        ampmButton.SetBounds(322, 22, 60, 29);
        ampmButton.Click += delegate
        {
            isPm = !isPm;
            ampmButton.Text = isPm ? "PM" : "AM";
        };
        clockPanel.Controls.Add(ampmButton);
        Controls.Add(clockPanel);

        // Same bounds as clockPanel; SetMode shows only one of the two.
        timerPanel.SetBounds(16, 52, 440, 56);
        for (int y = 0; y <= 10; y++) timerYearsBox.Items.Add(y.ToString());
        AddLabeledCombo(timerPanel, "Years", timerYearsBox, 0, 60);
        for (int m = 0; m <= 11; m++) timerMonthsBox.Items.Add(m.ToString());
        AddLabeledCombo(timerPanel, "Months", timerMonthsBox, 70, 60);
        for (int d = 0; d <= 30; d++) timerDaysBox.Items.Add(d.ToString());
        AddLabeledCombo(timerPanel, "Days", timerDaysBox, 140, 60);
        for (int h = 0; h <= 23; h++) timerHoursBox.Items.Add(h.ToString());
        AddLabeledCombo(timerPanel, "Hours", timerHoursBox, 210, 60);
        for (int mi = 0; mi < 60; mi++) timerMinutesBox.Items.Add(mi.ToString());
        AddLabeledCombo(timerPanel, "Minutes", timerMinutesBox, 280, 60);
        Label fromNow = new Label();
        fromNow.Text = "from now";
        fromNow.SetBounds(348, 26, 90, 24);
        timerPanel.Controls.Add(fromNow);
        // All timer fields start at zero, which Arm rejects as under one minute.
        timerYearsBox.SelectedIndex = 0;
        timerMonthsBox.SelectedIndex = 0;
        timerDaysBox.SelectedIndex = 0;
        timerHoursBox.SelectedIndex = 0;
        timerMinutesBox.SelectedIndex = 0;
        Controls.Add(timerPanel);

        setButton.SetBounds(16, 122, 140, 36);
        // One button both arms and cancels, depending on the current state.
        setButton.Click += delegate { if (armed) Disarm(); else Arm(); };
        Controls.Add(setButton);

        countdownLabel.SetBounds(170, 122, 290, 36);
        countdownLabel.TextAlign = ContentAlignment.MiddleLeft;
        countdownLabel.Font = new Font("Consolas", 16f, FontStyle.Bold);
        Controls.Add(countdownLabel);

        Label warningPrompt = new Label();
        warningPrompt.Text = WarningSeconds + " Second Shutdown Warning:";
        warningPrompt.TextAlign = ContentAlignment.MiddleRight;
        warningPrompt.SetBounds(150, 174, 240, 28);
        Controls.Add(warningPrompt);

        warningToggle.SetBounds(394, 173, 60, 29);
        warningToggle.Click += delegate
        {
            warningEnabled = !warningEnabled;
            // Turning warnings off while the popup is open closes it without cancelling the
            // shutdown, because CloseWarningPopup clears warningPopup before closing.
            if (!warningEnabled) CloseWarningPopup();
            UpdateWarningToggle();
        };
        Controls.Add(warningToggle);

        // Ticking four times a second keeps the rounded-up seconds display close to the real time
        // left.
        ticker.Interval = 250;
        ticker.Tick += delegate { Tick(); };

        LoadCurrentTime();
        SetMode(true);
        UpdateSetButton();
        UpdateWarningToggle();
    }

    private static void AddCaption(Panel panel, string text, int x, int width)
    {
        Label caption = new Label();
        caption.Text = text;
        caption.Font = new Font("Segoe UI", 8.5f);
        caption.ForeColor = SystemColors.GrayText;
        caption.SetBounds(x, 0, width, 20);
        panel.Controls.Add(caption);
    }

    private static void AddLabeledCombo(Panel panel, string caption, ComboBox box, int x, int width)
    {
        AddCaption(panel, caption, x, width);
        box.DropDownStyle = ComboBoxStyle.DropDownList;
        box.MaxDropDownItems = 12;
        box.SetBounds(x, 22, width, 29);
        panel.Controls.Add(box);
    }

    private void LoadCurrentTime()
    {
        DateTime now = DateTime.Now;
        // This selection fires FillDays, which must populate dayBox before the next line selects a
        // day.
        monthBox.SelectedIndex = now.Month - 1;
        dayBox.SelectedIndex = now.Day - 1;
        int h12 = now.Hour % 12;
        // Hour 0 gives h12 0, shown as 12 (index 11); hour 15 gives 3 (index 2).
        hourBox.SelectedIndex = (h12 == 0 ? 12 : h12) - 1;
        minuteBox.SelectedIndex = now.Minute;
        isPm = now.Hour >= 12;
        ampmButton.Text = isPm ? "PM" : "AM";
    }

    private int YearFor(int month)
    {
        DateTime now = DateTime.Now;
        // A month earlier than the current one is taken as next year; in October, picking March
        // gives next March. The current month stays in this year, so a past day in it is rejected
        // by Arm rather than moved forward.
        return month < now.Month ? now.Year + 1 : now.Year;
    }

    private void FillDays()
    {
        int month = monthBox.SelectedIndex + 1;
        // Kept so the chosen day survives a month change; -1 before the first fill becomes index
        // 0.
        int previous = dayBox.SelectedIndex;
        // Uses the year from YearFor, so February lists 29 days when that year is a leap year.
        int days = DateTime.DaysInMonth(YearFor(month), month);
        dayBox.BeginUpdate();
        dayBox.Items.Clear();
        for (int d = 1; d <= days; d++) dayBox.Items.Add(d.ToString());
        dayBox.EndUpdate();
        // Clamps to the new month's length: day 31 moved to a 30-day month becomes 30.
        dayBox.SelectedIndex = Math.Min(Math.Max(previous, 0), days - 1);
    }

    private void SetMode(bool clock)
    {
        clockMode = clock;
        clockPanel.Visible = clock;
        timerPanel.Visible = !clock;
        heading.Text = clock ? "Shut down at:" : "Shut down in:";
        modeButton.Text = clock ? "Mode: Clock" : "Mode: Timer";
    }

    private void Arm()
    {
        DateTime now = DateTime.Now;
        if (clockMode)
        {
            int month = monthBox.SelectedIndex + 1;
            int day = dayBox.SelectedIndex + 1;
            // (index + 1) % 12 turns 12 into 0 before the PM offset: 12 AM gives 0, 12 PM gives
            // 12, 3 PM gives 15.
            int hour = (hourBox.SelectedIndex + 1) % 12 + (isPm ? 12 : 0);
            int minute = minuteBox.SelectedIndex;
            target = new DateTime(YearFor(month), month, day, hour, minute, 0);
            // Now truncated to the minute, so choosing the current minute is rejected along with
            // past times.
            DateTime minimum = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);
            if (target <= minimum)
            {
                MessageBox.Show(this, "Cannot set a shutdown for the current time or a time in the past.",
                    "Night-Night", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        else
        {
            // Added in order from years to minutes; AddMonths moves past the month's end to its
            // last day, so Jan 31 plus one month lands on the end of February.
            target = now.AddYears(timerYearsBox.SelectedIndex)
                        .AddMonths(timerMonthsBox.SelectedIndex)
                        .AddDays(timerDaysBox.SelectedIndex)
                        .AddHours(timerHoursBox.SelectedIndex)
                        .AddMinutes(timerMinutesBox.SelectedIndex);
            // The all-zero default gives a zero span and is refused here.
            if (target - now < TimeSpan.FromMinutes(1))
            {
                MessageBox.Show(this, "Choose at least 1 minute.",
                    "Night-Night", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        armed = true;
        SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
        ticker.Start();
        UpdateSetButton();
        // Runs once at once so the countdown shows without waiting for the first timer tick.
        Tick();
    }

    private void Disarm()
    {
        armed = false;
        ticker.Stop();
        SetThreadExecutionState(ES_CONTINUOUS);
        // Closing the popup here does not call Disarm again, because CloseWarningPopup clears
        // warningPopup first.
        CloseWarningPopup();
        countdownLabel.Text = "";
        UpdateSetButton();
    }

    private void UpdateSetButton()
    {
        setButton.Text = armed ? "Cancel" : "Set Shutdown";
        // Inputs and the mode switch stay locked while armed, so the shown choices match target.
        clockPanel.Enabled = !armed;
        timerPanel.Enabled = !armed;
        modeButton.Enabled = !armed;
    }

    private void UpdateWarningToggle()
    {
        warningToggle.Text = warningEnabled ? "On" : "Off";
    }

    private void Tick()
    {
        TimeSpan remaining = target - DateTime.Now;
        if (remaining <= TimeSpan.Zero)
        {
            // Disarm first stops the timer so the command runs only once; the label is set
            // afterwards because Disarm clears it.
            Disarm();
            countdownLabel.Text = "Shutting down...";
            // Windows shutdown with /s to power off, /f to force running applications closed, and
            // /t 0 for no delay.
            ProcessStartInfo info = new ProcessStartInfo("shutdown", "/s /f /t 0");
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            Process.Start(info);
            return;
        }

        // Rounded up, so 9.2 seconds left shows as 10 and the display never reads zero before
        // shutdown.
        int seconds = (int)Math.Ceiling(remaining.TotalSeconds);
        TimeSpan shown = TimeSpan.FromSeconds(seconds);
        // 90061 seconds shows as "1d 01:01:01"; under a day the day part is dropped.
        countdownLabel.Text = shown.Days > 0
            ? string.Format("{0}d {1:00}:{2:00}:{3:00}", shown.Days, shown.Hours, shown.Minutes, shown.Seconds)
            : string.Format("{0:00}:{1:00}:{2:00}", shown.Hours, shown.Minutes, shown.Seconds);

        if (warningEnabled && seconds <= WarningSeconds)
        {
            // Created once on the first qualifying tick and only retitled after that; turning
            // warnings back on in the last seconds opens it again.
            if (warningPopup == null) ShowWarningPopup();
            warningPopupText.Text = string.Format(
                "The PC will shut down in: {0} second{1}", seconds, seconds == 1 ? "" : "s");
        }
    }

    private void ShowWarningPopup()
    {
        Form popup = new Form();
        popup.Text = "Night-Night - Shutdown warning";
        popup.FormBorderStyle = FormBorderStyle.FixedDialog;
        popup.MaximizeBox = false;
        popup.MinimizeBox = false;
        popup.ShowInTaskbar = false;
        popup.TopMost = true;
        popup.StartPosition = FormStartPosition.CenterScreen;
        popup.ClientSize = new Size(380, 130);
        popup.Font = new Font("Segoe UI", 10f);
        warningPopupText = new Label();
        warningPopupText.Font = new Font("Segoe UI", 12.0f, FontStyle.Bold);
        warningPopupText.TextAlign = ContentAlignment.MiddleCenter;
        warningPopupText.SetBounds(10, 16, 360, 40);
        popup.Controls.Add(warningPopupText);
        Button cancel = new Button();
        cancel.Text = "Cancel Shutdown";
        cancel.SetBounds(115, 72, 150, 36);
        cancel.Click += delegate { Disarm(); };
        popup.Controls.Add(cancel);
        popup.FormClosed += delegate
        {
            // True only when the user closes the popup while armed, so dismissing the warning
            // cancels the shutdown; closes through CloseWarningPopup have already cleared
            // warningPopup.
            bool wasArmed = armed && warningPopup != null;
            warningPopup = null;
            if (wasArmed) Disarm();
        };
        warningPopup = popup;
        popup.Show(this);
        popup.Activate();
    }

    private void CloseWarningPopup()
    {
        if (warningPopup == null) return;
        Form popup = warningPopup;
        // Cleared before Close so the popup's FormClosed handler sees null and does not disarm.
        warningPopup = null;
        popup.Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Stops the timer and releases the keep-awake request so nothing is left running after the
        // window closes.
        if (armed) Disarm();
        base.OnFormClosing(e);
    }

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new NightNight());
    }
}
