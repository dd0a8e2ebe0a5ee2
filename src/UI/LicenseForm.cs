/*
 * Shows a licensing dialog that reads the current state from a LicenseManager, renders full, trial
 * or expired details, and lets the user activate a key, deactivate, open a purchase page or, in
 * dev builds, adjust the trial. Activation and deactivation run on background threads and hand
 * their LicenseResult back through BeginInvoke, where the busy flag, wait cursor and view are
 * reset. A one-second timer re-renders when the mode changes outside the dialog and keeps the
 * activate button's countdown current. Failed non-network activations push a static retry deadline
 * forward that is shared by every instance of the form. LicenseStatus and LicenseResult are the
 * plain data carriers the dialog renders.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using App.Localization;

namespace Dropwall
{
    public class LicenseForm : Form
    {
        private readonly LicenseManager license;
        private readonly Logger log;
        private Label titleLabel;
        private Label detailLabel;
        private Label statusLabel;
        private TextBox keyBox;
        private Button activateButton;
        private Button buyButton;
        private Button deactivateButton;
        private Button closeButton;
        private Timer refreshTimer;
        /// <summary>
        /// Counts failed non-network activations across all dialog instances; it is reset to zero
        /// on success and again when it reaches five.
        /// </summary>
        private static int failedAttempts;
        private bool changed;
        private Action stateChanged;
        private LicenseMode? lastMode;
        private bool busy;
        /// <summary>
        /// Static deadline before which activation stays disabled; MinValue means the first attempt
        /// is never blocked.
        /// </summary>
        private static DateTime retryAfter = DateTime.MinValue;
        /// <summary>
        /// Setting true fires StateChanged every time, even if it was already true; setting false
        /// raises nothing.
        /// </summary>
        public bool Changed
        {
            get { return changed; }
            private set { changed = value; if (value && stateChanged != null) stateChanged(); }
        }
        /// <summary>
        /// Custom accessors store handlers in the private delegate so the Changed setter can invoke
        /// it directly.
        /// </summary>
        public event Action StateChanged
        {
            add { stateChanged = (Action)Delegate.Combine(stateChanged, value); }
            remove { stateChanged = (Action)Delegate.Remove(stateChanged, value); }
        }

        /// <summary>
        /// BuildUi must run before RefreshView, which writes to the labels and buttons created
        /// there.
        /// </summary>
        public LicenseForm(LicenseManager lic, Logger log)
        {
            license = lic; this.log = log;
            BuildUi();
            RefreshView();
        }

        private void BuildUi()
        {
            Text = Localizer.T(StringCache.LicenceTitle()) + AppInfo.NameWithVersion;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            Font = new Font(StringCache.UiFontName(), 9.5f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // y is a running vertical cursor; each row advances it by its height plus a gap, and
            // its final value sizes the client area.
            int y = 15;
            titleLabel = new Label(); titleLabel.SetBounds(15, y, 520, 26); titleLabel.Font = new Font(StringCache.UiFontName(), 11f, FontStyle.Bold); Controls.Add(titleLabel); y += 30;
            detailLabel = new Label(); detailLabel.SetBounds(15, y, 520, 58); Controls.Add(detailLabel); y += 64;

            Label lbl = new Label(); lbl.SetBounds(15, y + 4, 52, 22); lbl.Text = Localizer.T(StringCache.KeyLabel()); Controls.Add(lbl);
            // Upper casing and the 40-character limit only shape typing; the key format is still
            // checked by NormalizeKey in StartActivation.
            keyBox = new TextBox(); keyBox.SetBounds(70, y, 300, 26); keyBox.Font = new Font(StringCache.MonospaceFontName(), 11f); keyBox.CharacterCasing = CharacterCasing.Upper; keyBox.MaxLength = 40; Controls.Add(keyBox);
            activateButton = new Button(); activateButton.SetBounds(380, y - 1, 155, 30); activateButton.Text = Localizer.T(StringCache.ActivateText()); activateButton.Click += (s, e) => StartActivation(); Controls.Add(activateButton);
            y += 38;
            statusLabel = new Label(); statusLabel.SetBounds(15, y, 520, 44); Controls.Add(statusLabel); y += 50;
            buyButton = new Button(); buyButton.SetBounds(15, y, 150, 32); buyButton.Text = Localizer.T(StringCache.BuyText()); buyButton.Click += delegate { OpenBuy(); }; Controls.Add(buyButton);
            deactivateButton = new Button(); deactivateButton.SetBounds(175, y, 190, 32); deactivateButton.Text = Localizer.T(StringCache.DeactivateText()); deactivateButton.Click += delegate { StartDeactivation(); }; Controls.Add(deactivateButton);
            closeButton = new Button(); closeButton.SetBounds(435, y, 100, 32); closeButton.Text = Localizer.T(StringCache.CloseText()); closeButton.DialogResult = DialogResult.Cancel; Controls.Add(closeButton);
            // Enter triggers activation and Escape closes the dialog with Cancel.
            CancelButton = closeButton; AcceptButton = activateButton;
            y += 44;

            // The dev tools group exists only in dev builds and adds 100 pixels to the dialog
            // height.
            if (AppInfo.DevBuild)
            {
                GroupBox gb = new GroupBox(); gb.Text = Localizer.T(StringCache.DevToolsTitle()); gb.SetBounds(15, y, 520, 92); Controls.Add(gb);
                Button b1 = new Button(); b1.SetBounds(10, 22, 160, 28); b1.Text = Localizer.T(StringCache.ShiftTrialText()); b1.Click += delegate { license.DevShiftTrial(1); Changed = true; RefreshView(); }; gb.Controls.Add(b1);
                Button b2 = new Button(); b2.SetBounds(180, 22, 160, 28); b2.Text = Localizer.T(StringCache.ResetTrialText()); b2.Click += delegate { license.DevResetTrial(); Changed = true; RefreshView(); }; gb.Controls.Add(b2);
                Button b3 = new Button(); b3.SetBounds(350, 22, 160, 28); b3.Text = Localizer.T(StringCache.ForgetLicenceText()); b3.Click += delegate { ForgetLicense(); }; gb.Controls.Add(b3);
                Label lu = new Label(); lu.SetBounds(10, 58, 500, 26); lu.ForeColor = Color.DimGray;
                lu.Text = Localizer.T(StringCache.LicenceServerLabel()) + (license.ServerUrl.Length > 0 ? license.ServerUrl : Localizer.T(StringCache.NoneText())); gb.Controls.Add(lu);
                y += 100;
            }
            ClientSize = new Size(550, y + 4);
            // Started here and stopped in OnFormClosed.
            refreshTimer = new Timer(); refreshTimer.Interval = 1000; refreshTimer.Tick += new EventHandler(OnRefreshTick); refreshTimer.Start();
        }

        /// <summary>
        /// Fetches the status once and records its mode in lastMode, so OnRefreshTick can tell when
        /// the license state changed elsewhere.
        /// </summary>
        public void RefreshView()
        {
            LicenseStatus st = license.GetStatus();
            lastMode = st.Mode;
            switch (st.Mode)
            {
                case LicenseMode.Full:
                    titleLabel.Text = Localizer.T(StringCache.LicensedText()); titleLabel.ForeColor = Color.Green;
                    detailLabel.Text = Localizer.T(StringCache.KeyPrefix()) + LicenseStatus.MaskKey(st.Key) + StringCache.LineSeparator() + Localizer.T(StringCache.ActivatedText()) + Localizer.T(StringCache.ActivatedNote());
                    break;
                case LicenseMode.Trial:
                    // The trial title turns dark orange once a day (86400 seconds) or less
                    // remains.
                    titleLabel.Text = Localizer.T(StringCache.TrialPrefix()) + st.LeftText; titleLabel.ForeColor = st.SecondsLeft <= 86400 ? Color.DarkOrange : SystemColors.ControlText;
                    detailLabel.Text = Localizer.T(StringCache.TrialEndsOn()) + st.TrialEndLocal.ToString(StringCache.TrialEndFormat()) + StringCache.SentenceEnd() + Localizer.T(StringCache.TrialEndsNote());
                    break;
                default:
                    titleLabel.Text = Localizer.T(StringCache.TrialExpiredTitle()); titleLabel.ForeColor = Color.Red;
                    detailLabel.Text = Localizer.T(StringCache.ExpiredText()) + Localizer.T(StringCache.ExpiredNote());
                    break;
            }
            // The key box and buy button serve unlicensed states; deactivate is shown only for a
            // full license.
            bool full = st.Mode == LicenseMode.Full;
            keyBox.Enabled = !full;
            deactivateButton.Visible = full;
            buyButton.Visible = !full;
            UpdateActivateButton();
        }
        /// <summary>
        /// Queries the status again instead of using lastMode; the button is disabled while a call
        /// runs or when licensed, otherwise it shows a retry countdown.
        /// </summary>
        private void UpdateActivateButton()
        {
            // Guards timer ticks and callbacks that arrive after the form is disposed.
            if (IsDisposed) return;
            bool full = license.GetStatus().Mode == LicenseMode.Full;
            if (busy || full) { activateButton.Enabled = false; return; }
            double wait = (retryAfter - DateTime.Now).TotalSeconds;
            if (wait > 0)
            {
                activateButton.Enabled = false;
                // Example: 125 seconds left shows ceil(125/60) = 3 minutes; 42.3 seconds shows 43
                // seconds; exactly 60 still shows seconds.
                activateButton.Text = wait > 60 ? Localizer.T(StringCache.WaitPrefix()) + (int)Math.Ceiling(wait / 60.0) + Localizer.T(StringCache.MinutesSuffix()) : Localizer.T(StringCache.WaitPrefix()) + (int)Math.Ceiling(wait) + Localizer.T(StringCache.SecondsSuffix());
            }
            else { activateButton.Enabled = true; activateButton.Text = Localizer.T(StringCache.ActivateText()); }
        }
        private void ShowStatus(string text, bool ok)
        {
            statusLabel.Text = text; statusLabel.ForeColor = ok ? Color.Green : Color.Red;
        }
        /// <summary>
        /// Also reached through AcceptButton, so the Enabled check stops Enter from bypassing the
        /// retry wait or overlapping a running call.
        /// </summary>
        private void StartActivation()
        {
            if (!activateButton.Enabled) return;
            string raw = keyBox.Text;
            // A badly formatted key is rejected locally without counting as a failed attempt, so
            // it never triggers the retry delay.
            if (LicenseManager.NormalizeKey(raw) == null)
            { ShowStatus(Localizer.T(StringCache.BadKeyFormat()), false); return; }
            // busy is set first so UpdateActivateButton disables the button and returns early,
            // leaving the activating text in place.
            busy = true; UseWaitCursor = true; activateButton.Text = Localizer.T(StringCache.ActivatingText()); UpdateActivateButton();
            // ShowStatus is called with ok true, then the color is overridden to neutral for this
            // in-progress message.
            ShowStatus(Localizer.T(StringCache.ContactingServer()), true); statusLabel.ForeColor = SystemColors.ControlText;
            // Exceptions from Activate become a failed result whose NetworkError is false, so they
            // count toward the retry delay.
            System.Threading.Thread th = new System.Threading.Thread(delegate()
            {
                LicenseResult r;
                try { r = license.Activate(raw); }
                catch (Exception ex) { r = new LicenseResult(); r.Message = Localizer.T(StringCache.ErrorPrefix()) + ex.Message; }
                // If the form is gone by the time the call finishes, BeginInvoke can throw; the
                // result is then discarded.
                try { BeginInvoke((Action)delegate { OnActivationDone(r); }); } catch { }
            });
            th.IsBackground = true; th.Start();
        }
        /// <summary>
        /// Runs on the UI thread via BeginInvoke.
        /// </summary>
        private void OnActivationDone(LicenseResult r)
        {
            busy = false; UseWaitCursor = false;
            if (r.Ok)
            {
                // Success clears the failure counter and the key box, and Changed notifies
                // subscribers.
                failedAttempts = 0; Changed = true; keyBox.Text = StringCache.DefaultValue();
                ShowStatus(r.Message, true);
            }
            else
            {
                if (!r.NetworkError)
                {
                    // Example: failures one to four each impose a 3-second wait; the fifth imposes
                    // 900 seconds (15 minutes) and resets the counter so the cycle starts over.
                    failedAttempts++; retryAfter = DateTime.Now.AddSeconds(failedAttempts >= 5 ? 900 : 3);
                    if (failedAttempts >= 5) { failedAttempts = 0; log.Warn(Localizer.T(StringCache.TooManyAttempts())); }
                }
                ShowStatus(r.Message, false);
            }
            // RefreshView also calls UpdateActivateButton, which now sees busy cleared and shows
            // any countdown.
            RefreshView();
        }
        /// <summary>
        /// Asks for confirmation first; the deactivate button is disabled for the duration of the
        /// call.
        /// </summary>
        private void StartDeactivation()
        {
            if (MessageBox.Show(this, Localizer.T(StringCache.DeactivateQuestion()) + Localizer.T(StringCache.DeactivateNote()) + Localizer.T(StringCache.DeactivateNoteEnd()), StringCache.ProgramName(),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            busy = true; UseWaitCursor = true; deactivateButton.Enabled = false;
            System.Threading.Thread th = new System.Threading.Thread(delegate()
            {
                LicenseResult r;
                try { r = license.Deactivate(); }
                catch (Exception ex) { r = new LicenseResult(); r.Message = Localizer.T(StringCache.ErrorPrefix()) + ex.Message; }
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        // The button is re-enabled whatever the outcome, but Changed is raised
                        // only on success.
                        busy = false; UseWaitCursor = false; deactivateButton.Enabled = true;
                        if (r.Ok) Changed = true;
                        ShowStatus(r.Message, r.Ok);
                        RefreshView();
                    });
                }
                catch { }
            });
            th.IsBackground = true; th.Start();
        }

        /// <summary>
        /// Public and static so it can be used without a dialog instance; launch failures are
        /// ignored.
        /// </summary>
        public static void OpenBuy()
        {
            try { System.Diagnostics.Process.Start(StringCache.ExplorerExe(), StringCache.BuyUrl()); } catch { }
        }

        /// <summary>
        /// Stopping the timer keeps ticks from reaching controls after the form closes.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (refreshTimer != null) refreshTimer.Stop();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Reachable only from the dev tools group, after a yes confirmation.
        /// </summary>
        private void ForgetLicense()
        {
            if (MessageBox.Show(this, Localizer.T(StringCache.ForgetLicenceQuestion()) + Localizer.T(StringCache.ForgetLicenceNote()), StringCache.ProgramName(),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            license.DevForgetLicense(); Changed = true; RefreshView();
        }
        private void OnRefreshTick(object s, EventArgs e)
        {
            // Re-renders only when the mode differs from the last rendered one and no call is
            // running; lastMode is empty only before the first RefreshView.
            if (!busy && lastMode.HasValue && license.GetStatus().Mode != lastMode.Value) RefreshView();
            UpdateActivateButton();
        }
    }

    /// <summary>
    /// Snapshot of license state produced by LicenseManager.GetStatus and read by the dialog.
    /// </summary>
    public class LicenseStatus
    {
        public LicenseMode Mode;
        public string Key = StringCache.DefaultValue();
        public DateTime TrialEndLocal;
        public double SecondsLeft;
        /// <summary>
        /// Protection is allowed in the full and trial modes.
        /// </summary>
        public bool ProtectionAllowed { get { return Mode != LicenseMode.TrialExpired; } }
        public string LeftText
        {
            get
            {
                // Negative remaining time is clamped to zero.
                TimeSpan left = TimeSpan.FromSeconds(Math.Max(0, SecondsLeft));
                // Example: 93784 seconds is 1 day, 2 hours, 3 minutes, shown as days and hours;
                // 5400 seconds shows 1 hour 30 minutes.
                if (left.TotalDays >= 1) return (int)left.TotalDays + Localizer.T(StringCache.DaysSuffix()) + left.Hours + Localizer.T(StringCache.HoursSuffix());
                if (left.TotalHours >= 1) return left.Hours + Localizer.T(StringCache.HoursSeparator()) + left.Minutes + Localizer.T(StringCache.MinutesSuffix());
                // Under an hour shows minutes, never fewer than one, so 30 seconds or zero still
                // reads as 1 minute.
                return Math.Max(1, left.Minutes) + Localizer.T(StringCache.MinutesSuffix());
            }
        }
        public string ShortText
        {
            get
            {
                if (Mode == LicenseMode.Full) return Localizer.T(StringCache.LicensedText());
                if (Mode == LicenseMode.Trial) return Localizer.T(StringCache.TrialPrefix()) + LeftText;
                return Localizer.T(StringCache.ExpiredShortText());
            }
        }
        public static string MaskKey(string key)
        {
            // Keys shorter than 8 characters come back unmasked, and null becomes the default
            // value.
            if (string.IsNullOrEmpty(key) || key.Length < 8) return key ?? StringCache.DefaultValue();
            // Keeps the first 3 and last 4 characters around the mask, so a 20-character key hides
            // its middle 13.
            return key.Substring(0, 3) + StringCache.KeyMask() + key.Substring(key.Length - 4);
        }
    }

    /// <summary>
    /// Defaults describe a failure with NetworkError false; only a result with NetworkError set
    /// escapes the failed-attempt count.
    /// </summary>
    public class LicenseResult
    {
        public bool Ok;
        public string Message = StringCache.DefaultValue();
        public bool NetworkError;
    }
}
