namespace App.Localization
{
    // Texts of Program's message boxes, in English (translated through Localizer.T).
    public static class Strings
    {
        public const string ProgramName = "Dropwall";
        public const string RemovedRules = "Dropwall's firewall rules were removed";
        public const string NoRulesFound = "No Dropwall firewall rules were found";
        public const string ExitPlain = "the programs can reach the internet again.";
        public const string ExitPlainDone = "there was nothing to remove.";
        public const string ElevationFailed = "Dropwall could not start as administrator";
        public const string ElevationFailedDetails = "it needs administrator rights to manage Windows Firewall. Details: ";
        public const string UnexpectedError = "An unexpected error occurred: ";
    }
}
