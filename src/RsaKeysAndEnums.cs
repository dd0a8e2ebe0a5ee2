/*
 * Defines an RSA public key stored as an XML string, plus two enums that list the license modes
 * and tray states.
 */
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Management;

namespace Licensing {
    static class RsaKeys
    {
        /// <summary>
        /// The XML holds only Base64 Modulus and Exponent elements, the layout RSA.FromXmlString
        /// accepts, so a key loaded from it can verify signatures but cannot sign.
        /// </summary>
        public const string PublicKeyXml = "<RSAKeyValue><Modulus>uDrzVKZ9rEl1Rf1oCFriwnynOODC06dUshWdYfnSqROWTa+GBtwcT39iK0J6j2cOfuVWGjxMjcgyVg5Jiniag1zvhgsX//I7N3bJVbF65CPCJvwR5fSl7k4w6GNtOuFFK0zqdp2H7HZ/OY0Uxnpp3QLUep7hVYkCH2YwexYx+aoZtKNCyu5bXGbJxNOg7xf8kcnCfQPLHTqe/H91TT2VvG2VeELefGoiz6k+M2P8mdc+z9Jr4QFtclk8lDoDrGz5V0Lq9TrzPS4boswCfG6sNSa8XRg4OQOFmST7tpmFCqKwNQ7nYtUh9XF55nhMFt03Fa4zztbAyLGn8O5ga0birQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}

namespace Dropwall
{
    public enum LicenseMode
    {
        Trial,
        TrialExpired,
        Full
    }

    public enum TrayState
    {
        Ok,
        Blocked,
        Off
    }
}
