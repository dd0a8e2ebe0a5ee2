/*
 * Checks the French table, the fallback for unknown texts, the language-specific colon, and how
 * "auto" chooses from the thread's UI culture. Localizer keeps its language in static state shared
 * by every test, so each test ends by returning to English.
 */
using System.Globalization;
using System.Threading;
using Xunit;

namespace Dropwall.Tests
{
    public class LocalizerTests
    {
        [Fact]
        public void FrenchTranslatesKnownTextsAndKeepsUnknownOnes()
        {
            Localizer.Init("fr");
            Assert.False(Localizer.En);
            Assert.Equal("Annuler", Localizer.T("Cancel"));
            // Texts are looked up whole, leading line breaks included, and French puts a space
            // before the colon.
            Assert.Equal("\r\n\r\nProxy système : ", Localizer.T("\r\n\r\nSystem proxy: "));
            Assert.Equal(" : ", Localizer.Colon);
            // A text missing from the table comes back unchanged.
            Assert.Equal("No such text", Localizer.T("No such text"));
            Localizer.Init("en");
            Assert.Equal("Cancel", Localizer.T("Cancel"));
            Assert.Equal(": ", Localizer.Colon);
        }

        [Fact]
        public void AutoFollowsTheUiCulture()
        {
            CultureInfo saved = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                Localizer.Init("auto");
                Assert.False(Localizer.En);
                // A German UI culture makes "auto" choose English, while French chose French.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                Localizer.Init("auto");
                Assert.True(Localizer.En);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = saved;
                Localizer.Init("en");
            }
        }
    }
}
