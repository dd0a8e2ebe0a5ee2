namespace App.Localization
{
    // The texts of the application, in English. Visible texts pass through
    // Localizer.T at their call sites; fixed values (file names, switches, tags,
    // formats) are used as they are.
    public static class StringCache
    {
        // ---- fixed values ----
        public static string ProgramName() { return "Dropwall"; }
        public static string DefaultValue() { return ""; }
        public static string Separator() { return " "; }
        public static string LogLineStart() { return "["; }
        public static string LineSeparator() { return "\r\n"; }
        public static string ExeExtension() { return ".exe"; }
        public static string OldLogSuffix() { return ".old"; }
        public static string LogFileName() { return "dropwall.log"; }
        public static string InfoLevel() { return "INFO"; }
        public static string WarnLevel() { return "WARN"; }
        public static string ErrorLevel() { return "ERROR"; }
        public static string LogTimeFormat() { return "yyyy-MM-dd HH:mm:ss"; }
        public static string LogTimeEnd() { return "] "; }
        public static string RunningState() { return Dropwall.SessionState.Running; }
        public static string RestartState() { return Dropwall.SessionState.Restart; }
        public static string ShutdownState() { return Dropwall.SessionState.Shutdown; }
        public static string WaitSwitch() { return "--wait"; }
        public static string TaskSwitch() { return "--task"; }
        public static string RemoveRulesSwitch() { return "--remove-rules"; }
        public static string UninstallSwitch() { return "--uninstall"; }
        public static string RunAsVerb() { return "runas"; }
        public static string DefaultTag() { return "auto"; }
        public static string SecondLanguageTag() { return "en"; }
        public static string ThirdLanguageTag() { return "fr"; }
        public static string AdapterMode() { return "adapter"; }
        public static string ProxyMode() { return "proxy"; }
        public static string RouteMode() { return "route"; }
        public static string FirstDropMode() { return "block"; }
        public static string SecondDropMode() { return "close"; }
        public static string LanguageLabel() { return "Language / Langue:"; }
        public static string AutoLanguage() { return "Auto"; }
        public static string EnglishLanguage() { return "English"; }
        public static string FrenchLanguage() { return "Français"; }
        public static string OkText() { return "OK"; }
        public static string BrowseText() { return "..."; }
        public static string ListIndent() { return "  "; }
        public static string OpenParenthesis() { return " ("; }
        public static string CloseParenthesis() { return ")"; }
        public static string KeyMask() { return "XXXX-XXXX-XXXX-"; }
        public static string UiFontName() { return "Segoe UI"; }
        public static string MonospaceFontName() { return "Consolas"; }
        public static string TrialEndFormat() { return "yyyy-MM-dd HH:mm"; }
        public static string SentenceEnd() { return ". "; }
        public static string ExplorerExe() { return "explorer.exe"; }
        public static string BuyUrl() { return "https://www.dropwall.invalid/buy"; }

        // ---- SettingsForm ----
        public static string ProgramFileFilter() { return "Programs (*.exe)|*.exe|All files (*.*)|*.*"; }
        public static string SettingsTitle() { return "Settings - "; }
        public static string ConnectionAppHeading() { return "Connection app (VPN)"; }
        public static string ConnectionAppLabel() { return "Connection app program:"; }
        public static string ProcessNameLabel() { return "Process name:"; }
        public static string StartupWaitLabel() { return "Wait after starting it (s):"; }
        public static string DetectionLabel() { return "How to tell the VPN is connected:"; }
        public static string AutoDetection() { return "Auto (adapter or proxy)"; }
        public static string AdapterDetection() { return "Network adapter"; }
        public static string ProxyDetection() { return "System proxy"; }
        public static string RouteDetection() { return "Default route"; }
        public static string AdapterKeywordsLabel() { return "Adapter keywords (comma-separated):"; }
        public static string ConnectButtonsLabel() { return "Connect button names (comma-separated):"; }
        public static string KeepRunningText() { return "Keep the connection app running"; }
        public static string AutoConnectText() { return "Press its connect button while the VPN is down"; }
        public static string RestartIfDownLabel() { return "Restart it when down for (s, 0 = never):"; }
        public static string NetworkDiagnosticsButton() { return "Network diagnostics..."; }
        public static string InspectAppButton() { return "Inspect the connection app..."; }
        public static string TargetsHeading() { return "Programs to protect"; }
        public static string TargetLabelPrefix() { return "Program "; }
        public static string StartArgsLabel() { return "Start arguments:"; }
        public static string StartArgsTip() { return "Command-line arguments used when Dropwall starts the program."; }
        public static string StartOnLaunchText() { return "Start the programs with Dropwall"; }
        public static string StartOnLaunchNote() { return "(once the VPN is up)"; }
        public static string AutoRestartTargetText() { return "Restart the closed programs when the VPN is back"; }
        public static string KeepTargetsText() { return "Keep the programs running"; }
        public static string ProtectionHeading() { return "Protection"; }
        public static string PollLabel() { return "Check every (ms):"; }
        public static string DropModeLabel() { return "When the VPN drops:"; }
        public static string BlockModeText() { return "Block the programs (Windows Firewall)"; }
        public static string CloseModeText() { return "Close the programs"; }
        public static string FirewallBlockText() { return "Also block them with Windows Firewall"; }
        public static string UnelevatedText() { return "Start the programs without administrator rights"; }
        public static string StartHeading() { return "Start and window"; }
        public static string NoUacText() { return "Start without UAC prompt (scheduled task)"; }
        public static string LogonText() { return "Start at logon"; }
        public static string WatchdogText() { return "Watchdog: restart Dropwall if it stops"; }
        public static string WatchdogNote() { return "(every minute)"; }
        public static string MinimizeToTrayText() { return "Minimise to the tray"; }
        public static string ShowOnDropText() { return "Show the window when the VPN drops"; }
        public static string SoundText() { return "Play a sound with notifications"; }
        public static string CancelText() { return "Cancel"; }
        public static string InterfacesReport() { return "Network interfaces:\r\n"; }
        public static string ProxyReport() { return "\r\n\r\nSystem proxy: "; }
        public static string NoneText() { return "(none)"; }
        public static string RouteReport() { return "\r\nInterface of the default route: "; }
        public static string AdapterModeHelp() { return "\r\n\r\nAdapter mode: put a word of the VPN adapter's name or description in the adapter keywords."; }
        public static string ProxyModeHelp() { return "\r\nProxy mode: the VPN app sets the system proxy while it is connected."; }
        public static string RouteModeHelp() { return "\r\nRoute mode: the default route goes through an adapter that holds a keyword."; }
        public static string DiagnosticsLogPrefix() { return "Network diagnostics (proxy: "; }
        public static string NetworkDiagnosticsTitle() { return "Network diagnostics"; }
        public static string InspectFailedPrefix() { return "The connection app could not be inspected: "; }
        public static string ConnectButtonHelp() { return "\r\n\r\nPut the name of its connect button in the connect button names,"; }
        public static string ConnectButtonHelpEnd() { return " so that Dropwall can press it while the VPN is down."; }
        public static string ConnectionAppTitle() { return "Connection app"; }

        // ---- LicenseForm and LicenseStatus ----
        public static string LicenceTitle() { return "Licence - "; }
        public static string KeyLabel() { return "Key:"; }
        public static string ActivateText() { return "Activate"; }
        public static string BuyText() { return "Buy a licence"; }
        public static string DeactivateText() { return "Deactivate this PC"; }
        public static string CloseText() { return "Close"; }
        public static string DevToolsTitle() { return "Developer tools"; }
        public static string ShiftTrialText() { return "Trial one day shorter"; }
        public static string ResetTrialText() { return "Reset the trial"; }
        public static string ForgetLicenceText() { return "Forget the licence"; }
        public static string ForgetLicenceQuestion() { return "Forget the licence stored on this PC?"; }
        public static string ForgetLicenceNote() { return " The server is not told."; }
        public static string LicenceServerLabel() { return "Licence server: "; }
        public static string LicensedText() { return "Licensed"; }
        public static string KeyPrefix() { return "Key: "; }
        public static string ActivatedText() { return "This PC is activated."; }
        public static string ActivatedNote() { return " Deactivate it to move the licence to another computer."; }
        public static string TrialPrefix() { return "Trial: "; }
        public static string TrialEndsOn() { return "The trial ends on "; }
        public static string TrialEndsNote() { return "After that, Dropwall no longer protects the programs until a key is activated."; }
        public static string TrialExpiredTitle() { return "Trial expired"; }
        public static string ExpiredText() { return "Dropwall no longer blocks or closes the programs when the VPN drops."; }
        public static string ExpiredNote() { return " Buy a licence and activate its key to protect them again."; }
        public static string WaitPrefix() { return "Wait "; }
        public static string MinutesSuffix() { return " min"; }
        public static string SecondsSuffix() { return " s"; }
        public static string BadKeyFormat() { return "That is not a valid key format (XXXX-XXXX-XXXX-XXXX)."; }
        public static string ActivatingText() { return "Activating..."; }
        public static string ContactingServer() { return "Contacting the licence server..."; }
        public static string TooManyAttempts() { return "five activations refused: activation waits 15 minutes"; }
        public static string DeactivateQuestion() { return "Deactivate this PC?"; }
        public static string DeactivateNote() { return " Dropwall goes back to the trial here,"; }
        public static string DeactivateNoteEnd() { return " and the key can be activated on another computer."; }
        public static string ErrorPrefix() { return "Error: "; }
        public static string DaysSuffix() { return " days "; }
        public static string HoursSuffix() { return " h"; }
        public static string HoursSeparator() { return " h "; }
        public static string ExpiredShortText() { return "Trial expired: not protecting"; }
    }
}
