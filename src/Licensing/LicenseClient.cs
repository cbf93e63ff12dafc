/*
 * Holds the current license as a signed token that is checked locally. The token is loaded from
 * license.dat at startup and replaced by replies to activation or free-hour requests. A token has
 * two base64url parts, a payload and a signature. Verify checks an ECDSA P-256 signature against
 * the built-in public key, reads the payload, and rejects tokens bound to another machine id.
 * Requests post JSON, save a verified token, and raise Changed. Only a 4xx reply with a locking
 * error code clears a held license. Free-hour expiry is judged by both the clock and a registry
 * record of the latest time seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ColorTuner.Core;

namespace ColorTuner.Licensing
{
    /// <summary>
    /// Talks to solbenor.app and holds the caller's current license.
    /// The token the server sends back is signed and verified here.
    /// </summary>
    public sealed class LicenseClient
    {
        public string MachineIdValue { get; }
        public LicenseInfo Current { get; private set; }
        public string LastLockMessage { get; private set; }
        /// <summary>
        /// A paid license stays valid until ExpiresAt by the clock alone; a free hour must also
        /// pass TrialRunning, which checks the issue time and the latest time seen.
        /// </summary>
        public bool IsValid => Current != null && (Current.IsTrial ? TrialRunning(Current) : Current.ExpiresAt > Now);
        public bool IsTrial => Current != null && Current.IsTrial;

        // Raised whenever the license state changes.
        public event Action Changed;

        /// <summary>
        /// Free-hour bookkeeping, separate from the license itself.
        /// </summary>
        string _usedTrialId;
        /// <summary>
        /// Filled only from a trial_used reply, so the id and end time of an hour already spent can
        /// be shown with no token held.
        /// </summary>
        long _usedTrialEnds;

        /// <summary>
        /// A held free-hour token comes first, then the id from a trial_used reply, and null when
        /// neither is known.
        /// </summary>
        public string TrialId => Current != null && Current.IsTrial ? Current.Key : _usedTrialId;
        public long TrialEndsAt => Current != null && Current.IsTrial ? Current.ExpiresAt : _usedTrialEnds;

        // After the hour runs out there's one more day to subscribe. Derived,
        // not stored, so there's no second clock for anyone to tamper with.
        const long OfferWindow = 24 * 3600;
        /// <summary>
        /// Zero when no end time is known; an hour that ends at t gives an offer ending at t +
        /// 86400.
        /// </summary>
        public long OfferEndsAt => TrialEndsAt > 0 ? TrialEndsAt + OfferWindow : 0;
        /// <summary>
        /// True after a held free hour has run out, and also when the server said this machine's
        /// hour was already used.
        /// </summary>
        public bool TrialOver => !IsValid && TrialId != null;
        /// <summary>
        /// Only a held free hour has seconds left, counted by the clock alone and clamped at zero.
        /// </summary>
        public long SecondsLeft => IsTrial ? Math.Max(0, Current.ExpiresAt - Now) : 0;
        public long OfferSecondsLeft => Math.Max(0, OfferEndsAt - Now);

        /// <summary>
        /// Link to the pricing page. Subscribing from a free hour passes the
        /// hour's id along.
        /// </summary>
        public string BuyUrl()
        {
            var t = TrialId;
            // The ft query carries the escaped hour id only when one is known.
            return AppConfig.Website + "/colortuner"
                 + (t != null ? "?ft=" + Uri.EscapeDataString(t) + "&ref=freeday" : "") + "#pricing";
        }

        /// <summary>
        /// A single client serves every request; its 15-second timeout ends up as the network error
        /// result.
        /// </summary>
        readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        public LicenseClient()
        {
            // Computed once per instance; Verify compares each token's machine id with this value,
            // and every request sends it.
            MachineIdValue = MachineId.Compute();
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("ColorTuner/" + AppConfig.Version);
        }

        static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public void LoadCached()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                string why;
                // The cached token is verified again on each load, but not checked for expiry;
                // IsValid does that. A failed token leaves Current unset and the file in place.
                var info = Verify(File.ReadAllText(FilePath).Trim(), out why);
                if (info != null) Current = info;
            }
            catch (Exception ex) { Log.Error("License load failed", ex); }
        }

        /// <summary>Asks solbenor.app to begin an hour, with no key to copy, with
        /// the one-per-machine and one-per-license rules enforced server-side.</summary>
        public async Task<ActivationResult> StartTrialAsync()
        {
            var payload = new Dictionary<string, object>
            {
                { "product", "colortuner" },
                { "machineId", MachineIdValue },
                { "machineName", Environment.MachineName },
                { "appVersion", AppConfig.Version }
            };
            HttpResponseMessage res;
            string body;
            try
            {
                // Network failures and timeouts become the network result; HTTP error statuses go
                // on, because their body can carry an error code.
                res = await _http.PostAsync(AppConfig.Website + "/api/trial",
                    new StringContent(_json.Serialize(payload), Encoding.UTF8, "application/json"));
                body = await res.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                Log.Error("Free hour request failed", ex);
                return new ActivationResult { Error = "network", Message = "Couldn't reach solbenor.app. Check your internet and try again." };
            }

            Dictionary<string, object> reply;
            // A body that isn't a JSON object gives null here, which becomes the server result.
            try { reply = _json.Deserialize<Dictionary<string, object>>(body); }
            catch { reply = null; }
            if (reply == null)
                return new ActivationResult { Error = "server", Message = "solbenor.app sent a strange reply. Try again in a minute." };

            if (res.IsSuccessStatusCode && reply.TryGetValue("token", out var tok) && tok is string text)
            {
                string why;
                var info = Verify(text, out why);
                // A verified token that isn't a free hour is refused, so this path never installs
                // a paid license.
                if (info == null || !info.IsTrial)
                {
                    Log.Error("Free hour token rejected: " + why, null);
                    return new ActivationResult { Error = "bad_token",
                        Message = "solbenor.app's reply couldn't be verified (" + (why ?? "not a free hour") + ")." };
                }
                // Save logs its failures without throwing, so the hour stays active for this run
                // even if the file write fails.
                Save(text);
                Current = info;
                LastLockMessage = null;
                Changed?.Invoke();
                return new ActivationResult { Ok = true };
            }

            // A missing error field becomes "unknown"; a value that isn't a string becomes null.
            string error = reply.TryGetValue("error", out var e) ? e as string : "unknown";
            if (error == "trial_used")
            {
                _usedTrialId = reply.TryGetValue("id", out var i) ? i as string : null;
                // Convert.ToInt64 accepts the numeric types the serializer produces; anything else
                // falls back to 0, meaning no known end.
                try { _usedTrialEnds = reply.TryGetValue("endsAt", out var g) ? Convert.ToInt64(g) : 0; }
                catch { _usedTrialEnds = 0; }
                Changed?.Invoke();
            }
            // Definitive is true only for 4xx replies; 5xx and other statuses leave it false, and
            // RefreshAsync relies on this.
            return new ActivationResult
            {
                Error = error,
                Message = reply.TryGetValue("message", out var m) ? m as string : "Couldn't start your free hour.",
                Definitive = (int)res.StatusCode >= 400 && (int)res.StatusCode < 500
            };
        }

        public async Task<ActivationResult> ActivateAsync(string key)
        {
            // Keys are trimmed, upper-cased and stripped of spaces, so " abcd efgh " becomes
            // "ABCDEFGH".
            key = (key ?? "").Trim().ToUpperInvariant().Replace(" ", "");
            if (key.Length == 0) return new ActivationResult { Error = "empty", Message = "Paste your license key first." };

            var payload = new Dictionary<string, object>
            {
                { "key", key },
                { "machineId", MachineIdValue },
                { "machineName", Environment.MachineName },
                { "appVersion", AppConfig.Version }
            };

            HttpResponseMessage res;
            string body;
            try
            {
                res = await _http.PostAsync(AppConfig.Website + "/api/activate",
                    new StringContent(_json.Serialize(payload), Encoding.UTF8, "application/json"));
                body = await res.Content.ReadAsStringAsync();
            }
            catch (Exception ex)
            {
                Log.Error("Activation request failed", ex);
                return new ActivationResult { Error = "network", Message = "Couldn't reach the ColorTuner server. Check your internet and try again." };
            }

            Dictionary<string, object> reply;
            try { reply = _json.Deserialize<Dictionary<string, object>>(body); }
            catch { reply = null; }
            if (reply == null)
                return new ActivationResult { Error = "server", Message = "The license server sent a strange reply. Try again in a minute." };

            if (res.IsSuccessStatusCode && reply.TryGetValue("token", out var tok) && tok is string token)
            {
                // Any verified token is accepted here, free hour or paid; Verify names a reason
                // for every rejection, and that reason goes into the message.
                string why; var info = Verify(token, out why);
                if (info == null)
                {
                    Log.Error("Token rejected: " + why, null);
                    return new ActivationResult { Error = "bad_token", Message = "The license server's reply couldn't be verified (" + why + ")." };
                }
                Save(token);
                Current = info;
                Changed?.Invoke();
                return new ActivationResult { Ok = true };
            }

            string error = reply.TryGetValue("error", out var e) ? e as string : "unknown";
            string message = reply.TryGetValue("message", out var m) ? m as string : "Activation failed.";
            int code = (int)res.StatusCode;
            return new ActivationResult { Error = error, Message = message, Definitive = code >= 400 && code < 500 };
        }

        /// <summary>
        /// Re-checks the license with the server. Only an answer from the
        /// server that the key is dead locks anyone out; an unreachable or
        /// undecided server never does.
        /// </summary>
        public async Task<bool> RefreshAsync()
        {
            // With no license held there is nothing to refresh.
            if (Current == null) return false;
            // A free hour is never checked again with the server; only the local clock rules
            // decide it.
            if (Current.IsTrial) return IsValid;

            // Refreshing reuses activation with the held key, so a success saves the new token and
            // raises Changed.
            var ans = await ActivateAsync(Current.Key);
            if (ans.Ok) return true;

            // Only a 4xx reply with invalid_key, revoked, expired or in_use clears the license; a
            // 503, or a 400 with another code, keeps the current state.
            if (ans.Definitive && LockingErrors.Contains(ans.Error ?? ""))
            {
                Log.Info("License locked by server: " + ans.Error);
                LastLockMessage = ans.Message;
                Clear();
                return false;
            }
            // Falls back to the local expiry check on the token already held.
            return IsValid; // unreachable or undecided: keep running
        }

        /// <summary>Asks the server for a link to the billing portal.</summary>
        public async Task<string> GetPortalUrlAsync()
        {
            // Unlike activation, network and parse failures here are not caught and reach the
            // caller as exceptions.
            if (Current == null) throw new InvalidOperationException("Not activated.");

            var body = _json.Serialize(new Dictionary<string, object> { { "key", Current.Key } });
            var res = await _http.PostAsync(AppConfig.Website + "/api/portal",
                new StringContent(body, Encoding.UTF8, "application/json"));
            var reply = _json.Deserialize<Dictionary<string, object>>(await res.Content.ReadAsStringAsync());

            if (res.IsSuccessStatusCode && reply != null && reply.TryGetValue("url", out var url) && url is string link)
                return link;

            // The server's message, if there is one, becomes the exception text.
            throw new InvalidOperationException(reply != null && reply.TryGetValue("message", out var m) ? m as string : "Couldn't open billing.");
        }

        /// <summary>Screenshot mode only: holds fake details in memory so every
        /// count-down and list state can be shown without a real key or trial.</summary>
        internal void FakeForShots(LicenseInfo info) { Current = info; _usedTrialId = null; _usedTrialEnds = 0; }

        public void Clear()
        {
            // A failed delete is ignored; the license held in memory is cleared either way.
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
            Current = null;
            Changed?.Invoke();
        }

        // The latest time this install has seen, kept in HKCU, so setting the
        // clock back can only shorten a free hour, never lengthen it.
        const string SeenKey = @"Software\SolbenorTools\ColorTuner";
        /// <summary>
        /// _seen is the latest time seen, kept in memory and -1 until first read; _seenSaved is the
        /// value last read from or written to the registry.
        /// </summary>
        long _seen = -1, _seenSaved;

        long LatestSeen(long t)
        {
            // Loaded on the first call only; a missing key, an unparsable value or a registry
            // error starts it at 0.
            if (_seen < 0)
            {
                try
                {
                    using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SeenKey))
                        _seen = long.TryParse(k?.GetValue("Seen") as string, out var v) ? v : 0;
                }
                catch { _seen = 0; }
                _seenSaved = _seen;
            }
            // The value only rises, so setting the clock back leaves it at the later time.
            if (t > _seen) _seen = t;
            // Don't write the registry on every poll - once a minute is enough.
            if (_seen - _seenSaved >= 60)
            {
                // With 1000 saved, a call at 1059 writes nothing; at 1060 the value is written and
                // becomes the new saved value.
                try
                {
                    using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(SeenKey))
                        k.SetValue("Seen", _seen.ToString());
                    // Updated only after a successful write, so a failed write is tried again on
                    // the next call.
                    _seenSaved = _seen;
                }
                catch { }
            }
            return _seen;
        }

        // A trial runs only while both the clock and the latest time seen are
        // before its expiry, and the clock isn't well before its issue time.
        bool TrialRunning(LicenseInfo c)
        {
            long now = Now;
            // A token whose issue time is more than ten minutes ahead of the clock counts as not
            // running, which still allows small clock drift.
            if (now < c.IssuedAt - 600) return false;          // issued in the future
            // Because of the short-circuit, LatestSeen runs only while the clock is before expiry;
            // if the clock is set back, the stored later time still ends the hour.
            return now < c.ExpiresAt && LatestSeen(now) < c.ExpiresAt;
        }

        void Save(string token)
        {
            // The settings folder is created first; failures are only logged.
            try { Directory.CreateDirectory(SettingsStore.Folder); File.WriteAllText(FilePath, token); }
            catch (Exception ex) { Log.Error("License save failed", ex); }
        }

        LicenseInfo Verify(string token, out string why)
        {
            why = null;
            try
            {
                var parts = token.Split('.');
                // A token must have exactly one dot, with the payload before it and the signature
                // after it.
                if (parts.Length != 2) { why = "format"; return null; }
                var payload = FromBase64Url(parts[0]);
                var signature = FromBase64Url(parts[1]);

                if (String.IsNullOrEmpty(AppConfig.PublicKeyX))
                { why = "no public key in this build"; return null; }

                var p = new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint
                    {
                        X = FromBase64Url(AppConfig.PublicKeyX),
                        Y = FromBase64Url(AppConfig.PublicKeyY),
                    }
                };
                using (var ecdsa = ECDsa.Create(p))
                {
                    // VerifyData hashes the raw payload bytes with SHA-256 and, by default in
                    // .NET, reads the signature as fixed-length r and s concatenated.
                    if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
                    { why = "signature"; return null; }
                }

                // The payload is parsed only after the signature checks out. Fields k, m, p, e and
                // i are required, and a missing one throws and is reported by exception type; r is
                // optional.
                var obj = _json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
                var info = new LicenseInfo
                {
                    Key = obj["k"] as string,
                    MachineId = obj["m"] as string,
                    Plan = obj["p"] as string,
                    ExpiresAt = Convert.ToInt64(obj["e"]),
                    IssuedAt = Convert.ToInt64(obj["i"]),
                    RenewsAt = obj.TryGetValue("r", out var rv) && rv != null ? (long?)Convert.ToInt64(rv) : null
                };

                // A correctly signed token issued for another machine is refused.
                if (info.MachineId != MachineIdValue) { why = "different PC"; return null; }
                return info;
            }
            catch (Exception ex)
            {
                // Any parse or crypto failure gives its exception type name, such as
                // FormatException, as the reason.
                why = ex.GetType().Name;
                return null;
            }
        }

        static byte[] FromBase64Url(string s)
        {
            // Turns base64url into standard base64 and restores the padding: remainder 2 adds "=="
            // and remainder 3 adds "="; remainder 1 is left for FromBase64String to reject.
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }

        static readonly string FilePath = Path.Combine(SettingsStore.Folder, "license.dat");
        /// <summary>
        /// Error codes that, in a 4xx reply, make RefreshAsync drop the license.
        /// </summary>
        static readonly HashSet<string> LockingErrors = new HashSet<string> { "invalid_key", "revoked", "expired", "in_use" };
    }
}
