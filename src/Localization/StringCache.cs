namespace App.Localization
{
    // The texts of the application, in English. Visible texts pass through
    // Localizer.T at their call sites; fixed values (file names, switches, tags,
    // formats) are used as they are.
    public static class StringCache
    {
        // ---- fixed values ----
        public static string O() { return "Dropwall"; }
        public static string a() { return ""; }
        public static string DefaultValue() { return ""; }
        public static string Separator() { return " "; }
        public static string i() { return " "; }
        public static string I() { return "["; }
        public static string W() { return "\r\n"; }
        public static string LineSeparator() { return "\r\n"; }
        public static string ExeExtension() { return ".exe"; }
        public static string CachedText821() { return ".old"; }
        public static string CachedText822() { return "dropwall.log"; }
        public static string CachedText823() { return "INFO"; }
        public static string CachedText824() { return "WARN"; }
        public static string CachedText825() { return "ERROR"; }
        public static string CachedText826() { return "yyyy-MM-dd HH:mm:ss"; }
        public static string CachedText827() { return "] "; }
        public static string CachedText828() { return Dropwall.SessionState.Running; }
        public static string CachedText829() { return Dropwall.SessionState.Restart; }
        public static string StringAt720() { return Dropwall.SessionState.Shutdown; }
        public static string CachedText838() { return "--wait"; }
        public static string CachedText841() { return "--task"; }
        public static string CachedText842() { return "--remove-rules"; }
        public static string CachedText843() { return "--uninstall"; }
        public static string CachedText846() { return "runas"; }
        public static string DefaultTag() { return "auto"; }
        public static string SecondLanguageTag() { return "en"; }
        public static string ThirdLanguageTag() { return "fr"; }
        public static string CachedText858() { return "adapter"; }
        public static string CachedText834() { return "proxy"; }
        public static string CachedText859() { return "route"; }
        public static string FirstDropMode() { return "block"; }
        public static string SecondDropMode() { return "close"; }
        public static string CachedText851() { return "Language / Langue:"; }
        public static string CachedText852() { return "Auto"; }
        public static string CachedText853() { return "English"; }
        public static string CachedText854() { return "Français"; }
        public static string CachedText855() { return "OK"; }
        public static string CachedText850() { return "..."; }
        public static string CachedText832() { return "  "; }
        public static string CachedText835() { return " ("; }
        public static string CachedText856() { return ""; }
        public static string CachedText857() { return ")"; }
        public static string CachedText749() { return "XXXX-XXXX-XXXX-"; }
        public static string StringAt743() { return "Segoe UI"; }
        public static string StringAt744() { return "Consolas"; }
        public static string StringAt745() { return "yyyy-MM-dd HH:mm"; }
        public static string StringAt746() { return ". "; }
        public static string StringAt747() { return "explorer.exe"; }
        public static string StringAt748() { return "https://www.dropwall.invalid/buy"; }

        // ---- SettingsForm ----
        public static string StringAt567() { return "Programs (*.exe)|*.exe|All files (*.*)|*.*"; }
        public static string StringAt569() { return "Settings - "; }
        public static string StringAt571() { return "Connection app (VPN)"; }
        public static string StringAt573() { return "Connection app program:"; }
        public static string StringAt575() { return "Process name:"; }
        public static string StringAt577() { return "Wait after starting it (s):"; }
        public static string StringAt579() { return "How to tell the VPN is connected:"; }
        public static string StringAt581() { return "Auto (adapter or proxy)"; }
        public static string StringAt583() { return "Network adapter"; }
        public static string StringAt585() { return "System proxy"; }
        public static string StringAt587() { return "Default route"; }
        public static string StringAt589() { return "Adapter keywords (comma-separated):"; }
        public static string StringAt591() { return "Connect button names (comma-separated):"; }
        public static string StringAt593() { return "Keep the connection app running"; }
        public static string StringAt595() { return "Press its connect button while the VPN is down"; }
        public static string StringAt597() { return "Restart it when down for (s, 0 = never):"; }
        public static string StringAt599() { return "Network diagnostics..."; }
        public static string StringAt601() { return "Inspect the connection app..."; }
        public static string StringAt603() { return "Programs to protect"; }
        public static string TargetLabelPrefix() { return "Program "; }
        public static string StringAt605() { return "Start arguments:"; }
        public static string StringAt607() { return "Command-line arguments used when Dropwall starts the program."; }
        public static string StringAt617() { return "Start the programs with Dropwall"; }
        public static string StringAt619() { return "(once the VPN is up)"; }
        public static string StringAt621() { return "Restart the closed programs when the VPN is back"; }
        public static string StringAt623() { return "Keep the programs running"; }
        public static string StringAt625() { return "Protection"; }
        public static string StringAt627() { return "Check every (ms):"; }
        public static string StringAt629() { return "When the VPN drops:"; }
        public static string StringAt631() { return "Block the programs (Windows Firewall)"; }
        public static string StringAt633() { return "Close the programs"; }
        public static string StringAt635() { return "Also block them with Windows Firewall"; }
        public static string StringAt637() { return "Start the programs without administrator rights"; }
        public static string StringAt639() { return "Start and window"; }
        public static string StringAt641() { return "Start without UAC prompt (scheduled task)"; }
        public static string StringAt643() { return "Start at logon"; }
        public static string StringAt739() { return "Watchdog: restart Dropwall if it stops"; }
        public static string StringAt741() { return "(every minute)"; }
        public static string StringAt645() { return "Minimise to the tray"; }
        public static string StringAt647() { return "Show the window when the VPN drops"; }
        public static string StringAt611() { return "Play a sound with notifications"; }
        public static string StringAt649() { return "Cancel"; }
        public static string StringAt651() { return "Network interfaces:\r\n"; }
        public static string StringAt653() { return "\r\n\r\nSystem proxy: "; }
        public static string NoneText() { return "(none)"; }
        public static string StringAt655() { return "\r\nInterface of the default route: "; }
        public static string StringAt657() { return "\r\n\r\nAdapter mode: put a word of the VPN adapter's name or description in the adapter keywords."; }
        public static string StringAt659() { return "\r\nProxy mode: the VPN app sets the system proxy while it is connected."; }
        public static string StringAt661() { return "\r\nRoute mode: the default route goes through an adapter that holds a keyword."; }
        public static string StringAt663() { return "Network diagnostics (proxy: "; }
        public static string StringAt665() { return "Network diagnostics"; }
        public static string InspectFailedPrefix() { return "The connection app could not be inspected: "; }
        public static string StringAt667() { return "\r\n\r\nPut the name of its connect button in the connect button names,"; }
        public static string StringAt669() { return " so that Dropwall can press it while the VPN is down."; }
        public static string StringAt671() { return "Connection app"; }

        // ---- LicenseForm and LicenseStatus ----
        public static string bH() { return "Licence - "; }
        public static string bI() { return "Key:"; }
        public static string bJ() { return "Activate"; }
        public static string bK() { return "Buy a licence"; }
        public static string bL() { return "Deactivate this PC"; }
        public static string bM() { return "Close"; }
        public static string bN() { return "Developer tools"; }
        public static string bO() { return "Trial one day shorter"; }
        public static string bP() { return "Reset the trial"; }
        public static string bQ() { return "Forget the licence"; }
        public static string bR() { return "Forget the licence stored on this PC?"; }
        public static string bS() { return " The server is not told."; }
        public static string bT() { return "Licence server: "; }
        public static string bU() { return "(none)"; }
        public static string bV() { return "Licensed"; }
        public static string bW() { return "Key: "; }
        public static string bX() { return "This PC is activated."; }
        public static string bY() { return " Deactivate it to move the licence to another computer."; }
        public static string bZ() { return "Trial: "; }
        public static string CA() { return "The trial ends on "; }
        public static string CB() { return "After that, Dropwall no longer protects the programs until a key is activated."; }
        public static string CC() { return "Trial expired"; }
        public static string CD() { return "Dropwall no longer blocks or closes the programs when the VPN drops."; }
        public static string CE() { return " Buy a licence and activate its key to protect them again."; }
        public static string CF() { return "Wait "; }
        public static string CG() { return " min"; }
        public static string N() { return " s"; }
        public static string Ch() { return "That is not a valid key format (XXXX-XXXX-XXXX-XXXX)."; }
        public static string Ci() { return "Activating..."; }
        public static string Cj() { return "Contacting the licence server..."; }
        public static string Ck() { return "five activations refused: activation waits 15 minutes"; }
        public static string Cl() { return "Deactivate this PC?"; }
        public static string Cm() { return " Dropwall goes back to the trial here,"; }
        public static string Cn() { return " and the key can be activated on another computer."; }
        public static string BW() { return "Error: "; }
        public static string StringAt459() { return " days "; }
        public static string StringAt461() { return " h"; }
        public static string StringAt463() { return " h "; }
        public static string StringAt465() { return "Licensed"; }
        public static string StringAt467() { return "Trial: "; }
        public static string StringAt469() { return "Trial expired: not protecting"; }
    }
}
