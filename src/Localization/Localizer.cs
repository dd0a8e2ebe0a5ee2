using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Dropwall
{
    // English is the text of the code; French comes from the embedded fr.txt, one
    // "English<TAB>French" pair a line, with \r and \n written as escapes.
    public static class Localizer
    {
        private static Dictionary<string, string> french;

        public static bool En { get { return french == null; } }

        // French typography puts a space before the colon.
        public static string Colon { get { return En ? ": " : " : "; } }

        public static void Init(string tag)
        {
            tag = (tag ?? "").Trim().ToLowerInvariant();
            if (tag != "en" && tag != "fr")
                tag = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? "fr" : "en";
            french = tag == "fr" ? LoadFrench() : null;
        }

        public static string T(string english)
        {
            string text;
            if (french != null && english != null && french.TryGetValue(english, out text)) return text;
            return english;
        }

        private static Dictionary<string, string> LoadFrench()
        {
            var map = new Dictionary<string, string>();
            using (Stream s = typeof(Localizer).Assembly.GetManifestResourceStream("Dropwall.fr.txt"))
            using (var r = new StreamReader(s, Encoding.UTF8))
            {
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0) map[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
                }
            }
            return map;
        }

        private static string Unescape(string text)
        {
            return text.Replace("\\r", "\r").Replace("\\n", "\n");
        }
    }
}
