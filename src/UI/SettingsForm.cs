/*
 * Builds a scrolling settings dialog from top to bottom: each row helper places a label and a
 * control at the running y offset and then advances it, so the order of calls in the constructor
 * is the order on screen. Once every control exists, LoadFromConfig copies the Config values into
 * them, and only the OK button's Click handler writes them back, through SaveToConfig, into the
 * same Config object. The process names shown for the connection app and for the three targets are
 * worked out from the typed paths each time a path changes. Two buttons open modal, read-only text
 * reports for network and app diagnostics. TargetSpec holds one target entry together with its
 * start and retry bookkeeping fields.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using App.Localization;

namespace Dropwall
{

/// <summary>
/// Settings dialog bound to one Config instance; the controls that LoadFromConfig and SaveToConfig
/// need are kept in fields.
/// </summary>
public class SettingsForm : Form
{
    private readonly Config _cfg;
    private readonly Logger _log;
    /// <summary>
    /// Three target slots; index 0 maps to TargetProcessPath/TargetStartArgs, 1 to
    /// Target2Path/Target2Args and 2 to Target3Path/Target3Args, in both load and save.
    /// </summary>
    private TextBox tbProcess, tbExe, tbAdapterKw, tbConnectBtns;
    private readonly TextBox[] tbPaths = new TextBox[3];
    private readonly TextBox[] tbArgs = new TextBox[3];
    private readonly Label[] targetLabels = new Label[3];
    /// <summary>
    /// Set by TextRow to the label it just created, so the targets loop can keep that label and
    /// later rewrite it with the process name.
    /// </summary>
    private Label lastLabel;
    private Panel content;
    /// <summary>
    /// Running vertical cursor inside the content panel; every row helper places its controls at y
    /// and then advances it, so rows appear in call order.
    /// </summary>
    private int y = 12;

    // Layout: labels at x=12, fields at x=360, field width 420.
    private const int LeftX = 12;
    private const int FieldX = 360;
    private const int FieldWidth = 420;

    public SettingsForm(Config cfg, Logger log)
    {
        _cfg = cfg;
        _log = log;
        Text = Localizer.T(StringCache.SettingsTitle()) + AppInfo.NameWithVersion;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable; // make window maximizable / resizable
        MaximizeBox = true;
        MinimizeBox = false;
        Font = new Font(StringCache.UiFontName(), 9f);
        // If the icon cannot be extracted, the form still opens, just without an icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // Holds every settings row and scrolls; its bounds are set near the end of the
        // constructor, once y gives the total height.
        content = new Panel { AutoScroll = true };
        // makeLabel neither adds the label nor advances y, so the caller adds it and moves y on
        // after the field.
        content.Controls.Add(makeLabel(StringCache.LanguageLabel()));
        cbLang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        cbLang.Items.AddRange(new object[] {
            StringCache.AutoLanguage(),
            StringCache.EnglishLanguage(),
            StringCache.FrenchLanguage() });
        cbLang.SetBounds(FieldX, y, 220, 24);
        content.Controls.Add(cbLang);
        y += 30;
        Heading(Localizer.T(StringCache.ConnectionAppHeading()) + StringCache.Separator());

    tbExe = TextRow(Localizer.T(StringCache.ConnectionAppLabel()), true);
    tbProcess = TextRow(Localizer.T(StringCache.ProcessNameLabel()), false);
    tbProcess.ReadOnly = true;
    // The read-only name box follows the exe path on every edit; a path with no usable file name
    // falls back to the configured process name with its extension stripped.
    tbExe.TextChanged += delegate { tbProcess.Text = ProcNameFromPath(tbExe.Text, _cfg.ConnectionProcessName); };

        // The range 1–120 must stay equal to the Clamp bounds in LoadFromConfig, because assigning
        // a NumericUpDown Value outside Minimum/Maximum throws.
        nudWait = NumberRow(Localizer.T(StringCache.StartupWaitLabel()), 1, 120, 1);

        content.Controls.Add(makeLabel(Localizer.T(StringCache.DetectionLabel())));
        cbDetect = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        // Item order must match DetectionTags, because the selected index is the only link between
        // the combo and the stored mode string.
        cbDetect.Items.AddRange(new object[] { Localizer.T(StringCache.AutoDetection()), Localizer.T(StringCache.AdapterDetection()), Localizer.T(StringCache.ProxyDetection()), Localizer.T(StringCache.RouteDetection()) });
        cbDetect.SetBounds(FieldX, y, FieldWidth, 24); content.Controls.Add(cbDetect); y += 28;
        tbAdapterKw = TextRow(Localizer.T(StringCache.AdapterKeywordsLabel()), false);
        tbConnectBtns = TextRow(Localizer.T(StringCache.ConnectButtonsLabel()), false);
        cbKeepRunning = CheckRow(Localizer.T(StringCache.KeepRunningText()));
        cbAutoConnect = CheckRow(Localizer.T(StringCache.AutoConnectText()));
        nudRestart = NumberRow(Localizer.T(StringCache.RestartIfDownLabel()), 0, 3600, 10);

        var btnInspect = new Button();
        // Two buttons share one row: the second starts 205 px further right (195 width plus a 10
        // px gap), and y moves 38 afterwards to clear the 28 px buttons.
        btnInspect.SetBounds(FieldX, y + 2, 195, 28);
        btnInspect.Text = Localizer.T(StringCache.NetworkDiagnosticsButton());
        btnInspect.Click += OnDiagnostics;
        content.Controls.Add(btnInspect);

        var btnInspectApp = new Button();
        btnInspectApp.SetBounds(FieldX + 205, y + 2, 195, 28);
        btnInspectApp.Text = Localizer.T(StringCache.InspectAppButton());
        btnInspectApp.Click += OnAppDiagnostics;
        content.Controls.Add(btnInspectApp);

        y += 38;

    Heading(Localizer.T(StringCache.TargetsHeading()));

            for (int ti = 0; ti < 3; ti++)
            {
                // A per-iteration copy is captured because the for-loop variable is shared by all
                // iterations; a handler that read ti would see 3 and index past the arrays.
                int row = ti;
                // The label starts with a placeholder; UpdateTargetProcName replaces it with the
                // target number and process name.
                tbPaths[ti] = TextRow(StringCache.DefaultValue(), true);
                targetLabels[ti] = lastLabel;
                tbPaths[ti].TextChanged += delegate { UpdateTargetProcName(row); };
                tbArgs[ti] = TextRow(Localizer.T(StringCache.StartArgsLabel()), false);
                new ToolTip().SetToolTip(tbArgs[ti], Localizer.T(StringCache.StartArgsTip()));
            }

            cbStartOnLaunch = CheckRow(Localizer.T(StringCache.StartOnLaunchText()) + StringCache.Separator() + Localizer.T(StringCache.StartOnLaunchNote()));
            cbAutoRestartTarget = CheckRow(Localizer.T(StringCache.AutoRestartTargetText()));
            cbKeepTarget = CheckRow(Localizer.T(StringCache.KeepTargetsText()));

        Heading(Localizer.T(StringCache.ProtectionHeading()));
        nudPoll = NumberRow(Localizer.T(StringCache.PollLabel()), 200, 10000, 100);

        content.Controls.Add(makeLabel(Localizer.T(StringCache.DropModeLabel())));
        // Index 0 is block mode and index 1 is close mode; LoadFromConfig and SaveToConfig rely on
        // this order.
        cbWhenMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        cbWhenMode.SetBounds(FieldX, y, FieldWidth, 24);
        cbWhenMode.Items.AddRange(new object[] { Localizer.T(StringCache.BlockModeText()), Localizer.T(StringCache.CloseModeText()) });
        content.Controls.Add(cbWhenMode);
        y += 28;
        cbBlockFw = CheckRow(Localizer.T(StringCache.FirewallBlockText()));
        // In block mode the firewall box is forced on and locked; SaveToConfig also forces
        // UseFirewallBlock when index 0 is selected, so the two never disagree.
        cbWhenMode.SelectedIndexChanged += (s, e) =>
        {
            bool blockMode = cbWhenMode.SelectedIndex == 0;
            if (blockMode) cbBlockFw.Checked = true;
            cbBlockFw.Enabled = !blockMode;
        };

        cbRunElevatedTarget = CheckRow(Localizer.T(StringCache.UnelevatedText()));
        Heading(Localizer.T(StringCache.StartHeading()) + StringCache.Separator());
        cbNoUacLaunch = CheckRow(Localizer.T(StringCache.NoUacText()));
        cbAutostartLogon = CheckRow(Localizer.T(StringCache.LogonText()));
        // Logon autostart can only be changed while no-UAC launch is checked; LoadFromConfig sets
        // the same Enabled state itself, because CheckedChanged does not fire when the loaded
        // value equals the default.
        cbNoUacLaunch.CheckedChanged += (s, e) => { cbAutostartLogon.Enabled = cbNoUacLaunch.Checked; };
        cbWatchdog = CheckRow(Localizer.T(StringCache.WatchdogText()) + StringCache.Separator() + Localizer.T(StringCache.WatchdogNote()));
        cbMinToTray = CheckRow(Localizer.T(StringCache.MinimizeToTrayText()));
        cbShowOnDrop = CheckRow(Localizer.T(StringCache.ShowOnDropText()));
        cbSound = CheckRow(Localizer.T(StringCache.SoundText()));

        // Height is the content height (y plus 8) plus the 48 px footer, capped at the primary
        // screen's working area minus 60; e.g. y=900 gives 956, which a 1040 px working area (cap
        // 980) leaves unchanged.
        int desired = y + 8;
        // The width gets the scroll bar width plus 6 px, so a vertical scroll bar does not cover
        // the 796 px of fields.
        int gutter = SystemInformation.VerticalScrollBarWidth + 6;
        int maxAllowed = Screen.PrimaryScreen.WorkingArea.Height - 60;
        int adjusted = Math.Min(desired + 48, maxAllowed);
        ClientSize = new Size(796 + gutter, adjusted);

        var footerLine = new Label();
        footerLine.BorderStyle = BorderStyle.Fixed3D;
        footerLine.AutoSize = false;
        // The bottom 48 px are the footer: a 2 px rule at its top and the buttons 10 px below it,
        // all anchored to the bottom so they follow resizing.
        footerLine.SetBounds(0, ClientSize.Height - 48, ClientSize.Width, 2);
        footerLine.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        var okbtn = new Button();
        okbtn.SetBounds(ClientSize.Width - 200, ClientSize.Height - 38, 90, 30);
        okbtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        okbtn.Text = StringCache.OkText();
        // Setting DialogResult closes the modal dialog after the Click handlers run, so OnOk saves
        // before the form goes away.
        okbtn.DialogResult = DialogResult.OK;

        okbtn.Click += OnOk;

        var cancel = new Button();
        cancel.SetBounds(ClientSize.Width - 104, ClientSize.Height - 38, 90, 30);
        cancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        cancel.Text = Localizer.T(StringCache.CancelText());
        cancel.DialogResult = DialogResult.Cancel;

        AcceptButton = okbtn;
        CancelButton = cancel;

        // Content fills everything above the footer and is anchored on all sides, so it grows with
        // the window while the footer stays pinned.
        content.SetBounds(0, 0, ClientSize.Width, ClientSize.Height - 48);
        content.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        Controls.Add(content);
        Controls.Add(footerLine);
        Controls.Add(okbtn);
        Controls.Add(cancel);

        // Start at a reasonable size but allow resize and maximize. Also set a minimum size so content doesn't get clipped catastrophically.
        MinimumSize = new Size(520, 320);

        // Must run last: it writes to every control and relies on the change handlers above
        // already being attached.
        LoadFromConfig();
    }

    /// <summary>
    /// These controls are declared after the constructor but are assigned in it, before
    /// LoadFromConfig reads them.
    /// </summary>
    private ComboBox cbDetect, cbWhenMode, cbLang;
    private NumericUpDown nudPoll, nudWait, nudRestart;
    private CheckBox cbKeepRunning, cbAutoConnect, cbStartOnLaunch, cbAutoRestartTarget, cbKeepTarget, cbBlockFw, cbRunElevatedTarget, cbNoUacLaunch, cbAutostartLogon, cbWatchdog, cbMinToTray, cbShowOnDrop, cbSound;

    // Keep the window inside the working area of its screen and center it there.
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        try
        {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            // Chrome is the height of the borders and title bar; e.g. a 1040 px working area with
            // 39 px of chrome caps the client height at 993.
            int chrome = Height - ClientSize.Height;
            int maxClient = work.Height - chrome - 8;
            // Shrinks only when the cap is above 200 px, so a very small screen never collapses
            // the window; this uses the form's actual screen rather than the primary one used in
            // the constructor.
            if (maxClient > 200 && ClientSize.Height > maxClient)
                ClientSize = new Size(ClientSize.Width, maxClient);
            int left = work.Left + Math.Max(0, (work.Width - Width) / 2);
            int top = work.Top + Math.Max(0, (work.Height - Height) / 2);
            Location = new Point(left, top);
        }
        catch { }
    }

    // ---- Buttons & dynamic control creation ---------------------------------

    private TextBox TextRow(string label, bool hasBrowse)
    {
        lastLabel = makeLabel(label);
        content.Controls.Add(lastLabel);

        var tb = new TextBox();
        // With a browse button the box is 40 px narrower, ending at 740, so the 36 px button at
        // 744 fits before 780.
        tb.SetBounds(FieldX, y, hasBrowse ? FieldWidth - 40 : FieldWidth, 24);
        content.Controls.Add(tb);

        if (hasBrowse)
        {
            var btn = new Button();
            btn.SetBounds(LeftX + 732, y - 1, 36, 26);
            btn.Text = StringCache.BrowseText();
            btn.Click += delegate
            {
                using (var dlg = new OpenFileDialog())
                {
                    dlg.Filter = Localizer.T(StringCache.ProgramFileFilter());
                    // Assigning a malformed path to FileName can throw; the dialog then opens
                    // without a preset file.
                    try { dlg.FileName = tb.Text; } catch { }
                    if (dlg.ShowDialog(this) == DialogResult.OK) tb.Text = dlg.FileName;
                }
            };
            content.Controls.Add(btn);
        }

        y += 28;
        return tb;
    }

    private Label makeLabel(string text)
    {
        var l = new Label();
        // Offset 3 px down to line up with 24 px fields; width 342 ends at 354, before FieldX at
        // 360.
        l.SetBounds(LeftX, y + 3, 342, 22);
        l.Text = text;
        return l;
    }

    private NumericUpDown NumberRow(string label, int min, int max, int step)
    {
        content.Controls.Add(makeLabel(label));
        var nud = new NumericUpDown();
        nud.SetBounds(FieldX, y, 100, 24);
        // The range is set here, before LoadFromConfig assigns Value, so loaded values are checked
        // against these bounds.
        nud.Minimum = min; nud.Maximum = max; nud.Increment = step;
        content.Controls.Add(nud);
        y += 28;
        return nud;
    }

    private CheckBox CheckRow(string text)
    {
        var cb = new CheckBox();
        cb.SetBounds(FieldX, y, FieldWidth, 22);
        cb.Text = text;
        content.Controls.Add(cb);
        y += 23;
        return cb;
    }

    private void Heading(string text)
    {
        var l = new Label();
        l.SetBounds(LeftX, y + 4, 768, 20);
        // Bold copy of the form's font, so headings follow the UI font set in the constructor.
        l.Font = new Font(Font, FontStyle.Bold);
        l.Text = text;
        content.Controls.Add(l);
        y += 23;
    }

    /// <summary>
    /// Both arrays are index-aligned with their combo boxes; entry 0 is the default tag, which is
    /// used when the config value is null.
    /// </summary>
    private static readonly string[] LangTags = new[] { StringCache.DefaultTag(), StringCache.SecondLanguageTag(), StringCache.ThirdLanguageTag() };
    private static readonly string[] DetectionTags = new[] { StringCache.DefaultTag(), StringCache.AdapterMode(), StringCache.ProxyMode(), StringCache.RouteMode() };

    private void LoadFromConfig()
    {
    tbProcess.Text = _cfg.ConnectionProcessName;
    tbExe.Text = _cfg.ConnectionAppPath;
        nudWait.Value = Clamp(_cfg.ConnectionStartupWaitSec, 1, 120);
        // The stored mode is trimmed and lower-cased before lookup; an unknown value selects entry
        // 0 instead of leaving the combo empty.
        int di = Array.IndexOf(DetectionTags, (_cfg.DetectionMode ?? StringCache.DefaultTag()).Trim().ToLowerInvariant());
        cbDetect.SelectedIndex = di < 0 ? 0 : di;
        tbAdapterKw.Text = _cfg.AdapterKeywords;
        tbConnectBtns.Text = _cfg.ConnectButtonNames;
        cbKeepRunning.Checked = _cfg.KeepConnectionAppRunning;
        cbAutoConnect.Checked = _cfg.AutoConnect;
        nudRestart.Value = Clamp(_cfg.ConnectionRestartIfDownSec, 0, 3600);
        tbPaths[0].Text = _cfg.TargetProcessPath;
    tbArgs[0].Text = _cfg.TargetStartArgs;
    tbPaths[1].Text = _cfg.Target2Path;     tbArgs[1].Text = _cfg.Target2Args;
    tbPaths[2].Text = _cfg.Target3Path;     tbArgs[2].Text = _cfg.Target3Args;

        // Called explicitly because assigning a path fires TextChanged only when the text actually
        // changes, and each label still needs its number.
        for (int ti = 0; ti < 3; ti++) UpdateTargetProcName(ti);

        cbKeepTarget.Checked = _cfg.KeepTargetsRunning;
        cbStartOnLaunch.Checked = _cfg.StartTargetOnLaunch;
        cbAutoRestartTarget.Checked = _cfg.AutoRestartTarget;
        nudPoll.Value = Clamp(_cfg.PollIntervalMs, 200, 10000);
        cbBlockFw.Checked = _cfg.UseFirewallBlock;
    // Set after cbBlockFw.Checked on purpose: the SelectedIndexChanged handler may then force the
    // box on in block mode; in the reverse order the loaded value would undo that.
    cbWhenMode.SelectedIndex = _cfg.CloseOnDrop ? 1 : 0;
        cbRunElevatedTarget.Checked = _cfg.LaunchUnelevated;
        cbNoUacLaunch.Checked = _cfg.NoUacLaunch;
        cbAutostartLogon.Checked = _cfg.AutostartAtLogon;
        cbAutostartLogon.Enabled = cbNoUacLaunch.Checked;
        cbWatchdog.Checked = _cfg.Watchdog;
        cbMinToTray.Checked = _cfg.MinimizeToTray;
        cbShowOnDrop.Checked = _cfg.ShowOnDrop;
        cbSound.Checked = _cfg.NotificationSound;
        int li = Array.IndexOf(LangTags, (_cfg.Language ?? StringCache.DefaultTag()).Trim().ToLowerInvariant());
        cbLang.SelectedIndex = li < 0 ? 0 : li;

        // Recomputed here because setting tbExe.Text raises TextChanged only when the text
        // changes.
        tbProcess.Text = ProcNameFromPath(tbExe.Text, _cfg.ConnectionProcessName);
    }

    /// <summary>
    /// Trims spaces and surrounding quotes and returns the file name without its extension, e.g.
    /// "\"C:\\Apps\\Foo.exe\"" gives Foo; an empty result or a path that throws falls back to
    /// StripExe(fallback).
    /// </summary>
    private static string ProcNameFromPath(string path, string fallback)
    {
        try
        {
            string p = (path ?? StringCache.DefaultValue()).Trim().Trim('"');
            if (p.Length > 0)
            {
                string name = Path.GetFileNameWithoutExtension(p);
                if (!string.IsNullOrEmpty(name)) return name;
            }
        }
        catch { }
        return StripExe(fallback);
    }

    private void UpdateTargetProcName(int index)
    {
        // The placeholder fallback means a path with no file name shows only the prefix and the
        // 1-based number; otherwise the name follows in parentheses, e.g. index 1 with
        // ...\\bar.exe gives the prefix, 2 and bar.
        string name = ProcNameFromPath(tbPaths[index].Text, StringCache.DefaultValue());
        targetLabels[index].Text = Localizer.T(StringCache.TargetLabelPrefix()) + (index + 1) +
            (name.Length > 0 ? StringCache.OpenParenthesis() + name + StringCache.CloseParenthesis() : StringCache.DefaultValue());
    }

    private static int Clamp(int value, int min, int max)
    {
        // Lower bound is checked first; callers always pass min ≤ max.
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    private static string StripExe(string name)
    {
        name = (name ?? StringCache.DefaultValue()).Trim();
        // Case-insensitive; when the name ends with the extension string, the last four characters
        // are cut.
        if (name.EndsWith(StringCache.ExeExtension(), StringComparison.OrdinalIgnoreCase))
            name = name.Substring(0, name.Length - 4);
        return name;
    }

    private void SaveToConfig()
    {
    _cfg.ConnectionProcessName = StripExe(tbProcess.Text);
    _cfg.ConnectionAppPath = tbExe.Text.Trim().Trim('"');
        _cfg.ConnectionStartupWaitSec = (int)nudWait.Value;
    // Math.Max turns an unselected combo (-1) into entry 0, so the lookup never indexes out of
    // range.
    _cfg.DetectionMode = DetectionTags[Math.Max(0, cbDetect.SelectedIndex)];
        _cfg.AdapterKeywords = tbAdapterKw.Text.Trim();
        _cfg.ConnectButtonNames = tbConnectBtns.Text.Trim();
        _cfg.KeepConnectionAppRunning = cbKeepRunning.Checked;
        _cfg.AutoConnect = cbAutoConnect.Checked;
        _cfg.ConnectionRestartIfDownSec = (int)nudRestart.Value;
        _cfg.TargetProcessPath = tbPaths[0].Text.Trim().Trim('"');
        // Derived from the cleaned path; when the path yields no name, the previously stored name
        // is kept.
        _cfg.TargetProcessName = ProcNameFromPath(_cfg.TargetProcessPath, _cfg.TargetProcessName);
        _cfg.TargetStartArgs = tbArgs[0].Text.Trim();
        _cfg.Target2Path = tbPaths[1].Text.Trim().Trim('"'); _cfg.Target2Args = tbArgs[1].Text.Trim();
        _cfg.Target3Path = tbPaths[2].Text.Trim().Trim('"'); _cfg.Target3Args = tbArgs[2].Text.Trim();

        _cfg.KeepTargetsRunning = cbKeepTarget.Checked;
        _cfg.StartTargetOnLaunch = cbStartOnLaunch.Checked;
        _cfg.AutoRestartTarget = cbAutoRestartTarget.Checked;
        _cfg.PollIntervalMs = (int)nudPoll.Value;
        _cfg.OnDropMode = cbWhenMode.SelectedIndex == 1 ? StringCache.SecondDropMode() : StringCache.FirstDropMode();
        // Block mode always turns the firewall on, whatever the disabled box shows; in close mode
        // the checkbox decides.
        _cfg.UseFirewallBlock = cbWhenMode.SelectedIndex == 0 || cbBlockFw.Checked;
        _cfg.LaunchUnelevated = cbRunElevatedTarget.Checked;
        _cfg.NoUacLaunch = cbNoUacLaunch.Checked;
        _cfg.AutostartAtLogon = cbAutostartLogon.Checked;
        _cfg.Watchdog = cbWatchdog.Checked;
        _cfg.MinimizeToTray = cbMinToTray.Checked;
        _cfg.ShowOnDrop = cbShowOnDrop.Checked;
        _cfg.NotificationSound = cbSound.Checked;
        _cfg.Language = LangTags[Math.Max(0, cbLang.SelectedIndex)];
    }

    private void OnOk(object sender, EventArgs e)
    {
        SaveToConfig();
    }

    private void OnDiagnostics(object sender, EventArgs e)
    {
        var adapters = VpnMonitor.DescribeAdapters();
        string proxy = VpnMonitor.GetSystemProxy();
        string report =
            Localizer.T(StringCache.InterfacesReport()) +
            string.Join(StringCache.LineSeparator(), adapters.ToArray()) +
            Localizer.T(StringCache.ProxyReport()) + (proxy ?? Localizer.T(StringCache.NoneText())) +
            Localizer.T(StringCache.RouteReport()) + VpnMonitor.BestInterfaceName() +
            Localizer.T(StringCache.AdapterModeHelp()) +
            Localizer.T(StringCache.ProxyModeHelp()) +
            Localizer.T(StringCache.RouteModeHelp());
        // Proxy and adapter lines also go to the log, so the findings outlast the report window.
        _log.Info(Localizer.T(StringCache.DiagnosticsLogPrefix()) + (proxy ?? Localizer.T(StringCache.NoneText())) + StringCache.CloseParenthesis());
        foreach (var a in adapters) _log.Info(StringCache.ListIndent() + a);
        ShowReport(Localizer.T(StringCache.NetworkDiagnosticsTitle()), report);
    }

    private void OnAppDiagnostics(object sender, EventArgs e)
    {
        // The wait cursor is restored in finally even when Dump throws; the exception message then
        // becomes the report instead of propagating.
        Cursor = Cursors.WaitCursor;
        string dump;
        try { dump = BrowsecAutomation.Dump(StripExe(tbProcess.Text)); }
        catch (Exception ex) { dump = Localizer.T(StringCache.InspectFailedPrefix()) + ex.Message; }
        finally { Cursor = Cursors.Default; }
        dump += Localizer.T(StringCache.ConnectButtonHelp()) + Localizer.T(StringCache.ConnectButtonHelpEnd());
        ShowReport(Localizer.T(StringCache.ConnectionAppTitle()), dump);
    }

    private void ShowReport(string title, string content)
    {
        // using disposes the modal report form once it closes; inside this method the content
        // parameter hides the panel field of the same name.
        using (var f = new Form())
        {
            f.Text = title;
            f.StartPosition = FormStartPosition.CenterParent;
            f.Size = new Size(900, 560);
            var tb = new TextBox();
            tb.Multiline = true; tb.ReadOnly = true; tb.ScrollBars = ScrollBars.Both; tb.WordWrap = false;
            tb.Dock = DockStyle.Fill;
            tb.Font = new Font(StringCache.MonospaceFontName(), 9f);
            tb.Text = content;
            f.Controls.Add(tb);
            f.ShowDialog(this);
        }
    }
}

// A TargetSpec represents one user-configured process entry.
public class TargetSpec
{
    /// <summary>
    /// Slot number set at construction; the slot can be found again through this field.
    /// </summary>
    public readonly int Index; // original index
    public string Path;
    public readonly string Args;
    public readonly string ProcName;
    public bool PendingStart = false;
    public int FailCount = 0;
    /// <summary>
    /// These DateTime fields start at MinValue, so a comparison with the current time treats them
    /// as already past.
    /// </summary>
    public DateTime LastStartAttempt = DateTime.MinValue;
    public DateTime NextRetry = DateTime.MinValue;
    public string LastError = StringCache.DefaultValue();
    public DateTime NextResolve = DateTime.MinValue;

    public TargetSpec(int index, string path, string args, string procName)
    {
        // Path is trimmed of spaces and surrounding quotes; null args and name become the default
        // string.
        Index = index; Path = (path ?? StringCache.DefaultValue()).Trim().Trim('"'); Args = args ?? StringCache.DefaultValue(); ProcName = procName ?? StringCache.DefaultValue();
    }

    public string Display { get { return ProcName; } }
}

}
