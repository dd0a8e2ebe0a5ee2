/*
 * Tracks a time-limited trial and an activated license key for this machine, keeping
 * tamper-evident trial state in both a data-directory file and a machine-wide registry value, and
 * a signed license grant in a JSON file. The constructor computes a hardware fingerprint, loads
 * the trial state, and then loads the license file. GetStatus combines these into a trial, expired
 * or full status. Activate, Deactivate and a background check talk to a license server with JSON
 * bodies, and a grant is accepted only after an RSA signature check and a HardwareId fingerprint
 * match. All mutable fields are guarded by one lock, network requests are made outside it, and the
 * checking flag keeps background checks to one worker at a time.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Threading;
using System.Globalization;
using System.Collections;
using System.Net;
using System.Management;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Resources;

namespace Dropwall
{
    /// <summary>
    /// Instances are used from GUI callers and thread-pool workers, so every read or write of the
    /// fields below goes through stateLock.
    /// </summary>
    public class LicenseManager
    {
        private readonly Config config;
        private readonly Logger log;
        private readonly object stateLock = new object();
        /// <summary>
        /// Three hashed hardware components from HardwareId.Get, computed once. They key the state
        /// MAC, are sent to the server, and are compared with the fingerprint inside signed tokens.
        /// </summary>
        private readonly string[] fingerprint;

        private long trialStart;              // local clock, UTC epoch seconds
        /// <summary>
        /// Raised by GetStatus and LoadState and read by TrustedNow, so moving the system clock
        /// back cannot lower it.
        /// </summary>
        private long trialSeen;               // high-water mark of observed time
        /// <summary>
        /// Count of warning tiers already returned by TakePendingWarning, persisted so each tier
        /// fires once across restarts.
        /// </summary>
        private int trialWarned;              // warning tiers already shown
        private string licenseKey = "";       // normalized XXXX-...
        private string licenseToken = "";
        private string licenseSig = "";
        /// <summary>
        /// Local UtcNow of the last successful activation or server check, and 0 when no license is
        /// held, which makes a recheck due at once.
        /// </summary>
        private long lastCheckEpoch;
        /// <summary>
        /// Set from the "time" field of any server reply, under the lock, because Post runs on
        /// worker threads.
        /// </summary>
        private long serverTimeAt;            // last server time (dynamic)
        /// <summary>
        /// Set only by SyncTimeFromServer, before its request, so failed attempts also throttle
        /// trial-mode retries.
        /// </summary>
        private long lastNetAttempt;
        private bool checking;
        /// <summary>
        /// True only when neither the file nor the registry held any state at load time.
        /// </summary>
        private bool isNewTrial;

        private const string RegPath = @"SOFTWARE\Dropwall";
        private const string RegValue = "State";
        /// <summary>
        /// 259,200 seconds.
        /// </summary>
        private const int RecheckSeconds = 3 * 24 * 3600;     // refresh license ~every 3 days
        /// <summary>
        /// 28,800 seconds.
        /// </summary>
        private const int NetRetrySeconds = 8 * 3600;         // min gap between network retries

        public LicenseManager(Config cfg, Logger log)
        {
            this.config = cfg;
            this.log = log;
            // The fingerprint has to exist before LoadState, whose MAC is keyed by it, and before
            // LoadLicenseFile, whose signed token is matched against it.
            this.fingerprint = HardwareId.Get();
            LoadState();
            LoadLicenseFile();
        }

        // ---------------- paths ----------------
        public static string DataDir
        {
            // CommonApplicationData is shared by all users, so the trial and license files are per
            // machine, not per user.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dropwall"); }
        }
        private static string StateFile { get { return Path.Combine(DataDir, ".state.dat"); } }
        private static string LicFile { get { return Path.Combine(DataDir, ".license.dat"); } }

        public string ServerUrl
        {
            get
            {
                // A null or blank setting falls back to the built-in default, and trailing slashes
                // are removed so the query string in Post attaches cleanly.
                string u = (config.LicenseServerUrl == null ? "" : config.LicenseServerUrl).Trim();
                if (u.Length == 0) u = AppInfo.DefaultServerUrl;
                return u.TrimEnd('/');
            }
        }

        // ---------------- time helpers ----------------
        private static long UtcNow() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds; }
        /// <summary>
        /// The result is marked UTC so that ToLocalTime in GetStatus converts it correctly.
        /// </summary>
        private static DateTime ToDate(long epoch) { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(epoch); }

        // Monotonic-ish trusted clock: local time, never less than the highest
        // time value we ever observed. Rolling the system clock back cannot
        // restore trial. Server time (when reachable) advances it further.
        private long TrustedNow()
        {
            long local = UtcNow();
            if (serverTimeAt > local) local = serverTimeAt;    // server knows better
            // An hour of slack lets small clock corrections through. For example, with local 1,000
            // and trialSeen 10,000, 1,000 is below 6,400, so 10,000 is returned.
            if (local < trialSeen - 3600) local = trialSeen;   // clock rolled back
            return local;
        }

        // ---------------- public status ----------------
        public LicenseStatus GetStatus()
        {
            lock (stateLock)
            {
                LicenseStatus st = new LicenseStatus();
                long now = TrustedNow();
                // The high-water mark is only saved when it has moved more than ten minutes, which
                // limits file and registry writes on frequent polls.
                if (now > trialSeen + 600) { trialSeen = now; SaveState(); }
                // 14 days is 1,209,600 seconds after trialStart.
                long trialEnd = trialStart + 14 * 86400L;
                st.TrialEndLocal = ToDate(trialEnd).ToLocalTime();
                // This goes negative once the trial has ended and is also reported in full mode.
                st.SecondsLeft = trialEnd - now;

                // Holding any key means full mode, regardless of how much trial time is left.
                if (licenseKey.Length > 0)
                {
                    st.Mode = LicenseMode.Full;
                    st.Key = licenseKey;
                }
                else
                {
                    st.Mode = st.SecondsLeft > 0 ? LicenseMode.Trial : LicenseMode.TrialExpired;
                }
                return st;
            }
        }

        // Called by the GUI/tray to decide whether to show a trial expiry notice.
        // Returns the warning index reached, at most once ever per tier.
        public int TakePendingWarning(LicenseStatus st)
        {
            // Only a running trial produces notices. Full or expired status returns 0 without
            // touching state.
            if (st.Mode != LicenseMode.Trial) return 0;
            lock (stateLock)
            {
                int reached = 0;
                for (int i = 0; i < AppInfo.TrialWarnDays.Length; i++)
                    if (st.SecondsLeft <= AppInfo.TrialWarnDays[i] * 86400.0) reached = i + 1;
                // A tier at or below the stored count returns 0. If several tiers are crossed at
                // once, only the highest is returned, and the lower ones are counted as shown.
                if (reached <= trialWarned) return 0;
                trialWarned = reached;
                SaveState();
                return reached;
            }
        }

        // ---------------- state protection ----------------
        private string Mac(string data)
        {
            // Keyed by a fixed salt + machine fingerprint: copying the file to
            // another machine fails MAC verification.
            byte[] key;
            // The HMAC key is the SHA-256 of the salt plus the three fingerprint parts joined by
            // '|'. Any change in any part, even one the license Match would tolerate, makes saved
            // state fail verification.
            using (var sha = SHA256.Create())
                key = sha.ComputeHash(Encoding.UTF8.GetBytes(AppInfo.StateSalt + string.Join("|", fingerprint)));
            using (var h = new HMACSHA256(key))
                return ToHex(h.ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        /// <summary>
        /// The expected text is "start|seen|warned|mac". On any failure it returns false with
        /// zeroed or partly parsed outputs, which callers ignore.
        /// </summary>
        private bool ParseState(string raw, out long start, out long seen, out int warned)
        {
            start = seen = 0; warned = 0;
            if (string.IsNullOrEmpty(raw)) return false;
            string[] p = raw.Trim().Split('|');
            if (p.Length != 4) return false;
            // The MAC is checked before any number is parsed, and the hex comparison ignores case.
            if (!string.Equals(Mac(p[0] + "|" + p[1] + "|" + p[2]), p[3], StringComparison.OrdinalIgnoreCase)) return false;
            return long.TryParse(p[0], out start) && long.TryParse(p[1], out seen) && int.TryParse(p[2], out warned);
        }

        private void LoadState()
        {
            string regRaw = null, fileRaw = null;
            // Read errors are swallowed, so an unreadable file counts the same as a missing one.
            try { if (File.Exists(StateFile)) fileRaw = File.ReadAllText(StateFile, Encoding.UTF8); } catch { }
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(RegPath))
                    if (k != null) regRaw = k.GetValue(RegValue) as string;
            }
            catch { }

            long regStart, regSeen, fileStart, fileSeen;
            int regWarned, fileWarned;
            // Each copy is verified on its own, so one valid copy is enough to restore the trial.
            bool regOk = ParseState(regRaw, out regStart, out regSeen, out regWarned);
            bool fileOk = ParseState(fileRaw, out fileStart, out fileSeen, out fileWarned);

            long now = UtcNow();
            if (regOk || fileOk)
            {
                // Deleting one copy does not help: either one survives.
                trialStart = regOk && fileOk ? Math.Min(regStart, fileStart) : (regOk ? regStart : fileStart);
                trialSeen = Math.Max(regOk ? regSeen : 0, fileOk ? fileSeen : 0);
                trialWarned = Math.Max(regOk ? regWarned : 0, fileOk ? fileWarned : 0);
            }
            else if (!string.IsNullOrEmpty(regRaw) || !string.IsNullOrEmpty(fileRaw))
            {
                // Tampered or from another machine: treat as trial already used.
                log.Warn(Localizer.T("trial state invalid - starting within short window"));
                // A start 15 days back puts the 14-day trial end one day in the past, so GetStatus
                // reports SecondsLeft of -86,400 and TrialExpired.
                trialStart = now - 15 * 86400L;
                trialSeen = now;
                // Setting the count to the number of tiers means TakePendingWarning can never
                // return a tier.
                trialWarned = AppInfo.TrialWarnDays.Length; // suppress notices
            }
            else
            {
                trialStart = now;
                trialSeen = now;
                trialWarned = 0;
                isNewTrial = true;
            }
            // The high-water mark is never left behind the current clock at startup.
            if (now > trialSeen) trialSeen = now;
            // Both copies are rewritten, which restores a deleted copy and replaces an invalid one
            // with the values just chosen.
            SaveState();
        }

        public bool IsNewTrial { get { return isNewTrial; } private set { isNewTrial = value; } }

        private void SaveState()
        {
            // Invariant culture keeps the digits parseable by ParseState whatever the user's
            // locale.
            string core = trialStart.ToString(CultureInfo.InvariantCulture) + "|" +
                          trialSeen.ToString(CultureInfo.InvariantCulture) + "|" +
                          trialWarned.ToString(CultureInfo.InvariantCulture);
            // The MAC covers exactly the three-field string that ParseState rebuilds before it
            // compares.
            string raw = core + "|" + Mac(core);
            try
            {
                Directory.CreateDirectory(DataDir);
                // UTF-8 without a byte-order mark, so the read-back text starts with the digits.
                File.WriteAllText(StateFile, raw, new UTF8Encoding(false));
            }
            catch (Exception ex) { log.Warn(Localizer.T("could not write state file: ")+ ex.Message); }
            try
            {
                // Registry failures are silently ignored, unlike file failures, which are logged.
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(RegPath))
                    if (k != null) k.SetValue(RegValue, raw);
            }
            catch { }
        }

        // ---------------- license file ----------------
        private void LoadLicenseFile()
        {
            try
            {
                // With no file, the manager stays unlicensed and GetStatus reports trial mode.
                if (!File.Exists(LicFile)) return;
                var ser = new JavaScriptSerializer();
                var doc = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(LicFile, Encoding.UTF8));
                string token = GetStr(doc, "token");
                string sig = GetStr(doc, "sig");
                string key = GetStr(doc, "key");
                string reason;
                // The signature and fingerprint are rechecked on every load, so editing any stored
                // field or copying the file to another machine leaves the trial in force.
                if (!VerifySigned(key, token, sig, out reason))
                {
                    log.Warn(Localizer.T("stored license not usable (")+ reason + Localizer.T(") - trial continues"));
                    return;
                }
                licenseKey = key;
                licenseToken = token;
                licenseSig = sig;
                // A missing or non-numeric lastCheck gives 0, which makes the next BackgroundCheck
                // due at once.
                long t; long.TryParse(GetStr(doc, "lastCheck"), out t);
                lastCheckEpoch = t;
            }
            catch (Exception ex) { log.Warn(Localizer.T("license file unreadable: ")+ ex.Message); }
        }

        /// <summary>
        /// Callers hold stateLock. An empty key deletes the file instead of writing it, which is
        /// how deactivation and revocation persist.
        /// </summary>
        private void SaveLicenseFile()
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                if (licenseKey.Length == 0)
                {
                    if (File.Exists(LicFile)) File.Delete(LicFile);
                    return;
                }
                var doc = new Dictionary<string, object>();
                doc["key"] = licenseKey;
                doc["token"] = licenseToken;
                doc["sig"] = licenseSig;
                // Stored as a string and parsed back with long.TryParse in LoadLicenseFile.
                doc["lastCheck"] = lastCheckEpoch.ToString();
                File.WriteAllText(LicFile, new JavaScriptSerializer().Serialize(doc), new UTF8Encoding(false));
            }
            catch (Exception ex) { log.Error(Localizer.T("could not write license file: ")+ ex.Message); }
        }

        // Verify the RSA signature over the token, then check that the signed
        // token names this key and application and that its fingerprint
        // matches this machine, so a grant cannot be reused with another key
        // or on another machine.
        private bool VerifySigned(string key, string token, string sig, out string reason)
        {
            reason = "";
            try
            {
                // Null becomes empty, and malformed Base64 throws into the catch below, whose
                // message becomes the reason.
                byte[] tokenBytes = Convert.FromBase64String(token ?? "");
                byte[] sigBytes = Convert.FromBase64String(sig ?? "");
                using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)))
                {
                    // The public key is loaded only for this check, and it is not kept in a
                    // persistent key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(AppInfo.LicensePublicKeyXml);
                    // PKCS#1 v1.5 verification with SHA-256 over the raw token bytes, which is the
                    // same bytes parsed as JSON below.
                    bool good = rsa.VerifyData(tokenBytes, "SHA256", sigBytes);
                    if (!good) { reason = Localizer.T("signature invalid"); return false; }
                }
                var ser = new JavaScriptSerializer();
                var doc = ser.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(tokenBytes));
                // An exact ordinal comparison, so the token must name the key in its normalized
                // form.
                if (!string.Equals(GetStr(doc, "key"), key, StringComparison.Ordinal)) { reason = Localizer.T("signature does not match key"); return false; }
                if (GetStr(doc, "app") != AppInfo.AppId) { reason = Localizer.T("wrong application"); return false; }
                // Slots the token does not supply stay null, and Match treats them as absent.
                string[] fp = new string[3];
                object fpObj;
                // The serializer can yield a JSON array as either an ArrayList or an object array,
                // so both shapes are read, taking at most three entries.
                if (doc.TryGetValue("fp", out fpObj) && fpObj is System.Collections.ArrayList)
                {
                    ArrayList a = (ArrayList)fpObj;
                    for (int i = 0; i < 3 && i < a.Count; i++) fp[i] = Convert.ToString(a[i]) ?? "";
                }
                else if (doc.TryGetValue("fp", out fpObj) && fpObj is object[])
                {
                    object[] a = (object[])fpObj;
                    for (int i = 0; i < 3 && i < a.Length; i++) fp[i] = Convert.ToString(a[i]) ?? "";
                }
                // A token with no fp entry compares zero components, and Match then returns false,
                // so the grant is rejected.
                if (!HardwareId.Match(fingerprint, fp)) { reason = Localizer.T("hardware fingerprint does not match"); return false; }
                return true;
            }
            catch (Exception ex) { reason = ex.Message; return false; }
        }

        // ---------------- server I/O ----------------
        private Dictionary<string, object> Post(string path, Dictionary<string, object> body)
        {
            // Retry once with a longer timeout unless the server answered
            // with an HTTP error status.
            try
            {
                // The first attempt uses 14 seconds. Timeouts and connection failures get one
                // retry at 22 seconds, while HTTP error statuses and non-web exceptions go
                // straight to the caller.
                return Post(path, body, 14000);
            }
            catch (WebException wx)
            {
                if (wx.Status == WebExceptionStatus.ProtocolError) throw;
                log.Info(Localizer.T("server Post retry (")+ wx.Message + Localizer.T("), longer timeout"));
                return Post(path, body, 22000);
            }
        }

        private Dictionary<string, object> Post(string path, Dictionary<string, object> body, int timeoutMs)
        {
            // Only reachable if the configured default is also empty. A WebException that is not a
            // ProtocolError still triggers the retry.
            if (ServerUrl.Length == 0) throw new WebException(Localizer.T("no license server configured"));
            // The OR adds TLS 1.2 to the process-wide setting without removing protocols that are
            // already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // The action travels as a query parameter. A base URL that already has a query gets
            // "&action=check" and otherwise gets "?action=check".
            string url = ServerUrl + (ServerUrl.Contains("?") ? "&" : "?") + "action=" + path;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // Every caller in this class passes a body, so requests here are POSTs.
            req.Method = (body == null ? "GET" : "POST");
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.KeepAlive = false;
            req.UserAgent = AppInfo.AppId + "/" + AppInfo.Version;
            if (body != null)
            {
                // The fingerprint array is serialized as a JSON array of the three hash strings.
                byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                string text = r.ReadToEnd();
                var doc = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                long srvTime;
                // Any reply with a positive "time" moves the trusted clock forward, including
                // refusals and checks.
                if (doc != null && long.TryParse(GetStr(doc, "time"), out srvTime) && srvTime > 0)
                {
                    lock (stateLock) { serverTimeAt = srvTime; }
                }
                // A body of JSON null becomes an empty dictionary, so GetBool(ok) is false and
                // callers treat it as a refusal.
                return doc ?? new Dictionary<string, object>();
            }
        }

        private Dictionary<string, object> BaseBody(string key)
        {
            var body = new Dictionary<string, object>();
            body["key"] = key;
            // Only hashes of the hardware identifiers are sent, while the machine name is sent as
            // is.
            body["fp"] = fingerprint;
            body["machine"] = Environment.MachineName;
            return body;
        }

        /// <summary>
        /// Normalize pasted text to a prefixed XXXX-XXXX-XXXX-XXXX key (A-Z 0-9), or null.
        /// </summary>
        public static string NormalizeKey(string text)
        {
            // After upper-casing, only ASCII letters and digits are kept, so dashes, spaces and
            // other characters are dropped.
            var sb = new StringBuilder();
            foreach (char ch in (text ?? "").ToUpperInvariant())
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')) sb.Append(ch);
            }
            string k = sb.ToString();
            // tolerate a pasted product prefix by stripping it
            while (k.Length > 16 && (k.StartsWith("DW") || k.StartsWith("DP"))) k = k.Substring(2);
            if (k.Length != 16) return null;
            // The alphabet has no I, O, 0 or 1, so a key containing any of them is rejected rather
            // than corrected.
            string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            foreach (char ch in k) if (alphabet.IndexOf(ch) < 0) return null;
            // The example above gives "DW-ABCD-EFGH-JKLM-NPQR".
            return "DW-" + k.Substring(0, 4) + "-" + k.Substring(4, 4) + "-" + k.Substring(8, 4) + "-" + k.Substring(12, 4);
        }

        // ---------------- activation ----------------
        public LicenseResult Activate(string keyText)
        {
            LicenseResult res = new LicenseResult();
            string key = NormalizeKey(keyText);
            if (key == null) { res.Message = Localizer.T("That is not a valid key format."); return res; }

            Dictionary<string, object> doc;
            try
            {
                // Any exception, whether network, HTTP status or unparseable reply, is reported as
                // a network error, and nothing is stored.
                doc = Post("activate", BaseBody(key));
            }
            catch (Exception ex)
            {
                res.NetworkError = true;
                res.Message = Localizer.T("Could not reach the license server (") + ex.Message + Localizer.T("). Check your internet connection and try again.");
                log.Warn(Localizer.T("activate failed: ")+ ex.Message);
                return res;
            }

            if (!GetBool(doc, "ok"))
            {
                string reason = GetStr(doc, "reason");
                // English users get the local text for known reasons. Others get the server's own
                // message, and if either is empty the fallback on the next line applies.
                res.Message = Localizer.En ? ReasonText(reason) : GetStr(doc, "message");
                if (res.Message.Length == 0) res.Message = reason == "server_error" ? Localizer.T("The license server is temporarily unavailable. Please try again in a few minutes.") : Localizer.T("Activation failed (")+ reason + ").";
                log.Warn(Localizer.T("activation refused: ")+ reason + " - " + res.Message);
                return res;
            }

            string token = GetStr(doc, "token");
            string sig = GetStr(doc, "sig");
            string reasonV;
            // The reply is held to the same signature, key, app and fingerprint checks as the
            // stored file, so a grant that would fail on the next load is never saved.
            if (!VerifySigned(key, token, sig, out reasonV))
            {
                res.Message = Localizer.T("The server response could not be verified (") + reasonV + Localizer.T("). Do not distribute your key publicly.");
                log.Error(Localizer.T("activation response rejected: ")+ reasonV);
                return res;
            }

            // The key, token, signature and timestamp are set and written together under the lock,
            // so GetStatus never sees a half-applied grant.
            lock (stateLock)
            {
                licenseKey = key;
                licenseToken = token;
                licenseSig = sig;
                lastCheckEpoch = UtcNow();
                SaveLicenseFile();
            }
            log.Info(Localizer.T("license activated: ")+ LicenseStatus.MaskKey(key));
            res.Ok = true;
            res.Message = Localizer.T("License activated. Thank you!");
            return res;
        }

        public LicenseResult Deactivate()
        {
            LicenseResult res = new LicenseResult();
            string key;
            // The key is copied under the lock, and the network request then runs without holding
            // it.
            lock (stateLock) { key = licenseKey; }
            if (key.Length == 0) { res.Message = Localizer.T("No license key is stored on this PC."); return res; }

            Dictionary<string, object> doc;
            try
            {
                doc = Post("deactivate", BaseBody(key));
            }
            catch (Exception ex)
            {
                res.NetworkError = true;
                res.Message = Localizer.T("Could not reach the license server (") + ex.Message + Localizer.T("). Check your internet connection and try again. (The key is still bound to this PC until you deactivate.)");
                log.Warn(Localizer.T("deactivate failed: ")+ ex.Message);
                return res;
            }
            // A refusal leaves the local license untouched.
            if (!GetBool(doc, "ok"))
            {
                res.Message = Localizer.T("The server refused the deactivation: ") + GetStr(doc, "reason") + ").";
                return res;
            }
            // The license is cleared only after the server confirms. Trial state is not reset, so
            // the PC returns to whatever trial time was left.
            lock (stateLock)
            {
                licenseKey = ""; licenseToken = ""; licenseSig = "";
                lastCheckEpoch = 0;
                SaveLicenseFile();
            }
            log.Info(Localizer.T("license deactivated for ")+ LicenseStatus.MaskKey(key) + " (the server may be slow to respond; an automatic background check60 the 3-day software license trial)");
            res.Ok = true;
            res.Message = Localizer.T("This PC has been deactivated. You can activate the key on another computer or keep this PC in trial mode.");
            return res;
        }

        // ---------------- background validation ----------------
        public void BackgroundCheck(bool force)
        {
            // Testing and setting checking inside one lock keeps concurrent callers from queueing
            // two workers.
            lock (stateLock)
            {
                if (checking) return;
                if (ServerUrl.Length == 0) return;
                long now = UtcNow();
                // With a key, the check runs at most every three days unless forced. A
                // lastCheckEpoch of 0 makes it due at once.
                if (!force && licenseKey.Length > 0 && (now - lastCheckEpoch) < RecheckSeconds) return;
                // Without a key, retries are throttled only after the server time has been
                // received once. Until then every call tries again.
                if (!force && licenseKey.Length == 0 && serverTimeAt > 0 && (now - lastNetAttempt) < NetRetrySeconds) return;
                checking = true;
            }
            // The worker clears checking in its finally block, including when it fails.
            ThreadPool.QueueUserWorkItem(new WaitCallback(CheckWorker));
        }

        /// <summary>
        /// Unknown reasons map to an empty string, which makes Activate use its generic fallback.
        /// </summary>
        private static string ReasonText(string reason)
        {
            switch (reason)
            {
                case "invalid_key": return "This license key is not valid.";
                case "revoked": return "This license key has been revoked. Contact support.";
                case "seat_limit": return "This key is already bound to another computer. In your customer area you can free a seat by deactivating an old machine.";
                case "server_error": return "The license server is temporarily unavailable. Please try again in a few minutes.";
                case "expired": return "This license key has expired.";
                default: return "";
            }
        }

        private void SyncTimeFromServer()
        {
            try
            {
                var body = new Dictionary<string, object>();
                body["fp"] = fingerprint;
                // The attempt time is recorded before the request, so a failing server is not
                // retried more often than NetRetrySeconds.
                lock (stateLock) { lastNetAttempt = UtcNow(); }
                Dictionary<string, object> doc = Post("time", body);
                if (!GetBool(doc, "ok")) return;
                long srv;
                if (!long.TryParse(GetStr(doc, "time"), out srv) || srv <= 0) return;
                lock (stateLock)
                {
                    // Adopt the server's record when it predates the local
                    // trial start (allow a minute of drift).
                    if (srv < trialStart - 60)
                    {
                        trialStart = srv;
                        if (trialSeen < srv) trialSeen = srv;
                        SaveState();
                        log.Info(Localizer.T("trial cross-checked with server clock"));
                    }
                    else
                    {
                        log.Info(Localizer.T("server time cross-check (normal trial flow)"));
                    }
                }
            }
            catch (Exception ex) { log.Info(Localizer.T("server time check skipped: ")+ ex.Message + Localizer.T(" (the server may be slow to respond; an automatic background check60 the 3-day software license trial)")); }
        }

        // ---------------- dev-only test helpers ----------------
        // Only active in development builds: use these to exercise the trial
        // expiry notifications without waiting.
        public void DevShiftTrial(int days)
        {
            // Every developer helper returns at once outside development builds.
            if (!AppInfo.DevBuild) return;
            lock (stateLock)
            {
                // The long multiplier avoids int overflow. A negative count moves the expiry
                // later.
                trialStart -= days * 86400L;   // moves the expiry earlier by N days
                // trialWarned stays at its stored value, so only the warning tiers
                // not already shown fire.
                SaveState();
            }
            log.Warn(Localizer.T("DEV: trial shifted ")+ days + Localizer.T(" day(s) earlier"));
        }

        public void DevResetTrial()
        {
            if (!AppInfo.DevBuild) return;
            lock (stateLock)
            {
                long now = UtcNow();
                // The end is derived from trialStart in GetStatus, so this yields a full 14 days
                // from now.
                trialStart = now;
                trialSeen = now;
                trialWarned = 0;
                serverTimeAt = 0; // let the next background check try the server now
                SaveState();
            }
            log.Warn(Localizer.T("DEV: trial reset to a fresh 15-day window"));
        }

        public void DevForgetLicense()
        {
            if (!AppInfo.DevBuild) return;
            lock (stateLock)
            {
                // Only the license is cleared, and the trial state keeps its current values.
                licenseKey = ""; licenseToken = ""; licenseSig = "";
                lastCheckEpoch = 0;
                SaveLicenseFile();
            }
            log.Warn(Localizer.T("DEV: locally-stored license cleared"));
        }

        private static string GetStr(Dictionary<string, object> doc, string k)
        {
            object v;
            // A missing key, a null value or a null document all give "".
            if (doc == null || !doc.TryGetValue(k, out v) || v == null) return "";
            // Invariant culture keeps numeric values such as "time" free of locale separators, so
            // long.TryParse reads them back.
            return Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        }

        private static bool GetBool(Dictionary<string, object> doc, string k)
        {
            object v;
            // Only a real JSON true counts. The string "true" or the number 1 give false.
            return doc != null && doc.TryGetValue(k, out v) && v is bool && (bool)v;
        }

        public static string ToHex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            // Two lowercase hex digits per byte, so a SHA-256 hash gives 64 characters.
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        private void CheckWorker(object state)
        {
            try
            {
                string key;
                // The key is copied under the lock, and the server calls below run without it.
                lock (stateLock) { key = licenseKey; }

                if (key.Length == 0)
                {
                    // Trial user: cross-check the trial with the server.
                    SyncTimeFromServer();
                    return;
                }

                // Exceptions here, network or parse, reach the catch below and leave the license
                // in place.
                Dictionary<string, object> doc = Post("check", BaseBody(key));
                string status = GetStr(doc, "status");
                // A confirmation restarts the three-day recheck interval.
                if (GetBool(doc, "ok"))
                {
                    lock (stateLock)
                    {
                        lastCheckEpoch = UtcNow();
                        SaveLicenseFile();
                    }
                    log.Info(Localizer.T("license still valid"));
                }
                else if (status == "revoked" || status == "invalid_key" || status == "expired")
                {
                    // The license is gone. Drop it so the app falls back to trial
                    // but keep the state file (anti-reset still applies).
                    lock (stateLock)
                    {
                        licenseKey = ""; licenseToken = ""; licenseSig = "";
                        lastCheckEpoch = 0;
                        SaveLicenseFile();
                    }
                    log.Error(Localizer.T("license is no longer valid (")+ status + Localizer.T(") - reverted to trial"));
                }
            }
            catch (Exception ex)
            {
                log.Info(Localizer.T("background license check failed: ")+ ex.Message + " (the server may be slow to respond; an automatic background check60 the 3-day software license trial)");
            }
            finally { lock (stateLock) { checking = false; } }
        }
    }

    /// <summary>
    /// Machine fingerprint: hashed hardware UUID, baseboard serial and
    /// Windows MachineGuid. Placeholder values reported by some firmware
    /// are ignored.
    /// </summary>
    public static class HardwareId
    {
        /// <summary>
        /// The array order is fixed (UUID, board serial, MachineGuid), and Match compares by
        /// position. Unreadable or junk values come back as empty strings.
        /// </summary>
        public static string[] Get()
        {
            string[] ids = new string[3];
            ids[0] = Hash("uuid", Wmi("Win32_ComputerSystemProduct", "UUID"));
            ids[1] = Hash("board", Wmi("Win32_BaseBoard", "SerialNumber"));
            ids[2] = Hash("guid", ReadMachineGuid());
            return ids;
        }

        /// <summary>
        /// Two fingerprints describe the same machine if at least two of the
        /// compared components match (one if only one could be compared).
        /// This tolerates a single changed component.
        /// </summary>
        public static bool Match(string[] a, string[] b)
        {
            // With three usable pairs, two equal ones pass. With two usable pairs, both must be
            // equal. With one, that one must match. With none, the result is false.
            int compared = 0, matching = 0;
            for (int i = 0; i < 3; i++)
            {
                string x = i < a.Length ? (a[i] ?? "") : "";
                string y = i < b.Length ? (b[i] ?? "") : "";
                // A component missing on either side is skipped, not counted as a mismatch.
                if (x.Length == 0 || y.Length == 0) continue;
                compared++;
                if (string.Equals(x, y, StringComparison.OrdinalIgnoreCase)) matching++;
            }
            if (compared == 0) return false;
            return matching >= (compared >= 2 ? 2 : 1);
        }

        private static string Hash(string label, string value)
        {
            value = (value ?? "").Trim();
            // Junk values hash to "", so Match leaves them out.
            if (IsJunk(value)) return "";
            using (var sha = SHA256.Create())
                return LicenseManager.ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes("HWID_SALT_PLACEHOLDER" + label + "|" + value.ToUpperInvariant()))).Substring(0, 32);
        }

        private static bool IsJunk(string value)
        {
            // Values shorter than four characters are treated as unusable.
            if (value.Length < 4) return true;
            string u = value.ToUpperInvariant();
            // These substring checks catch common firmware filler text, including any value
            // containing "SERIAL".
            if (u.Contains("TO BE FILLED") || u.Contains("DEFAULT") || u.Contains("O.E.M") || u.Contains("NOT APPLICABLE") || u.Contains("SERIAL") || u == "NONE" || u.Contains("INVALID"))
                return true;
            string bare = u.Replace("-", "");
            // After removing dashes, a value made only of zeros or only of F's is junk.
            // "FFFFFFFF-FFFF" is rejected, while "03000200-0400" is kept.
            if (bare.Trim('0').Length != 0 && bare.Trim('F').Length != 0)
                return false;
            return true;
        }

        private static string Wmi(string cls, string prop)
        {
            try
            {
                // Returns the first non-null value across the returned instances, and "" on any
                // WMI error or when there are no results.
                using (var s = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls))
                {
                    foreach (ManagementObject o in s.Get())
                    {
                        object v = o[prop];
                        if (v != null) return v.ToString();
                    }
                }
            }
            catch { }
            return "";
        }

        private static string ReadMachineGuid()
        {
            try
            {
                // The 64-bit registry view is requested explicitly so that a 32-bit process reads
                // the real MachineGuid rather than a redirected key.
                using (var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (var c = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (c != null) return Convert.ToString(c.GetValue("MachineGuid"));
            }
            catch { }
            return "";
        }
    }
}
