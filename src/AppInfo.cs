namespace Dropwall
{
    public static class AppInfo
    {
        public const string AppId = "Dropwall";
        public const string Version = "1.0.0";
        public const string NameWithVersion = AppId + " " + Version;

        // The product's licence server; its real address is not known here, so this
        // is a placeholder under the reserved .invalid domain. Runs set
        // LicenseServerUrl in config.json.
        public const string DefaultServerUrl = "https://license.dropwall.invalid/api.php";

#if DEBUG
        public static readonly bool DevBuild = true;
#else
        public static readonly bool DevBuild = false;
#endif

        public const string LicensePublicKeyXml = Licensing.RsaKeys.PublicKeyXml;
        public const string StateSalt = "Dropwall|state|v1|";

        // Days before the end of the trial at which a warning is shown, descending.
        public static readonly int[] TrialWarnDays = { 3, 1 };
    }
}
