/*
 * Signs one account in to an Auth0 tenant by driving its hosted login pages through a PKCE
 * authorization-code flow, then keeps the access token fresh with refresh-token grants, optionally
 * bound to a P-256 key through DPoP proofs. All mutable state is guarded by sync. access() takes
 * the lock and picks the cheapest path in order: the cached token, a refresh, then a full page
 * sign-in. Host callbacks are queued into deferred while the lock is held and run after it is
 * released. Link must come first to set the credentials and any saved session. Refusals (missing
 * or wrong credentials, MFA) block page sign-in for refusedMinutes, while transient failures set
 * an escalating back-off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Net;
using Newtonsoft.Json;
using HttpSession = SOLNOTEC.Support.SOLNOTECHttp;

namespace SOLNOTEC.Support {
/// <summary>
/// Holds one account's session; access, Link, clearRefusal and invalidate each take sync before
/// touching it.
/// </summary>
public class SOLNOTECAuth0 : IDisposable {
    public const string cForm = "application/x-www-form-urlencoded";

    /// <summary>Construct a generic <c>Auth0</c> client.</summary>
    /// <param name="authUrl">Tenant base <c>https://</c> URL (its <c>authorize</c> and <c>oauth/token</c> endpoints are appended).</param>
    /// <param name="clientId">Auth0 application client ID.</param>
    /// <param name="redirectUri">Callback the sign-in page is steered to.</param>
    /// <param name="audience">API identifier (<c>audience</c> parameter).</param>
    /// <param name="scope">Requested scopes.</param>
    public SOLNOTECAuth0(string authUrl, string clientId, string redirectUri, string audience, string scope) {
        // Guarantees a trailing slash so endpoint names such as authorize and oauth/token can be
        // appended directly; a base without one gets it here.
        authBase = authUrl.EndsWith("/") ? authUrl : authUrl + "/"; appClientId = clientId; callbackUri = redirectUri; apiAudience = audience; requestedScope = scope;
    }

    readonly string authBase, appClientId, callbackUri, apiAudience, requestedScope;
    readonly object sync = new object();

    /// <summary>
    /// Shared by every instance, and started once per process. refusedUntil, backoffUntil,
    /// failStreakStart and lastReminder are stored as seconds on this clock, so they can only be
    /// compared with elapsedSeconds(), never with DateTime.
    /// </summary>
    static readonly Stopwatch clock = Stopwatch.StartNew();
    string accountName = string.Empty;
    string accountPassword = string.Empty;
    /// <summary>
    /// The bare refresh token; while it is non-empty, accessUnlocked tries renewSession before any
    /// page sign-in, whereas token holds it joined with the DPoP key for the host to persist.
    /// </summary>
    string refreshCredential = string.Empty;
    /// <summary>
    /// Signs every DPoP proof; it must stay paired with the refresh token it was bound to, which is
    /// why restore, sign-in and failure paths all set or restore it together with that token.
    /// </summary>
    P256Key dpopKey;
    /// <summary>
    /// backoffSeconds doubles per transient failure up to 900. failureRecorded tells uiLogin that a
    /// deeper path already throttled or refused, so it does not throttle a second time.
    /// </summary>
    double lastReminder, backoffUntil; int backoffSeconds; bool failureRecorded;
    public int refusedMinutes = 15;
    double refusedUntil;
    public Action<string> onConsole;
    public Action<string,Exception> onException;
    public Action<string> onError;
    public Action onInvalidLogin;
    public Action<string> onToken;
    /// <summary>
    /// lifetime is the granted lifetime minus the early margin, in seconds; cachedTokenUsable also
    /// uses it as an upper bound on the remaining time.
    /// </summary>
    double failStreakStart, lifetime; int failStreak;
    /// <summary>
    /// Callbacks queued while sync is held; only access() drains it.
    /// </summary>
    List<Action> deferred = new List<Action>();

    bool dpopEnabled;
    string pageAgentValue = string.Empty;
    string tokenAgentValue = string.Empty;
    int timeoutSeconds = 20;
    Dictionary<string, string> extraAuthorizeParameters = new Dictionary<string, string>();
    string currentAccessToken = string.Empty;
    DateTime expiresAt = DateTime.MinValue;
    string sessionString = string.Empty;

    public bool useDPoP { get { return dpopEnabled; } set { dpopEnabled = value; } }
    /// <summary>User-Agent sent to the tenant's sign-in pages; empty means none sent.</summary>
    public string pageAgent { get { return pageAgentValue; } set { pageAgentValue = value; } }
    /// <summary>User-Agent sent with token requests; empty means none sent.</summary>
    public string tokenAgent { get { return tokenAgentValue; } set { tokenAgentValue = value; } }
    public int timeout { get { return timeoutSeconds; } set { timeoutSeconds = value; } }
    /// <summary>Extra parameters appended to the <c>/authorize</c> request.</summary>
    public Dictionary<string, string> authorizeExtra { get { return extraAuthorizeParameters; } }
    public string accessToken { get { return currentAccessToken; } private set { currentAccessToken = value; } }
    public DateTime expires { get { return expiresAt; } private set { expiresAt = value; } }
    /// <summary>The remembered session string (<c>refreshToken|DPoP-private-base-64</c>).</summary>
    public string token { get { return sessionString; } private set { sessionString = value; } }
    /// <summary>
    /// True while the window opened by loginRefused lasts; clearRefusal and Link close it at once.
    /// </summary>
    public bool isRefused { get { return elapsedSeconds() < refusedUntil; } }

    /// <summary>Drop the cached bearer value.</summary>
    public void Dispose() {
        onConsole?.Invoke("Auth0 SDK: dispose");
        accessToken = string.Empty;
    }

    /// <summary>Supply the account credentials (never logged) and, optionally, a pre-loaded <c>saved</c> string.</summary>
    /// <param name="username">Account email.</param>
    /// <param name="password">Account password (never logged).</param>
    /// <param name="saved">Remembered <c>refreshToken|DPoP-private-base-64</c> to restore a session carrying over a restart; empty signs in fresh.</param>
    public void Link(string username, string password, string saved = "") {
        onConsole?.Invoke(string.Format("Auth0 SDK: link <{0}> <savedSession={1}>", username, !string.IsNullOrEmpty(saved)));
        // Clearing all throttles lets new credentials be tried immediately. Dropping the cached
        // token makes the next access() renew or sign in with them rather than reuse the old
        // account's value.
        lock (sync) { clearRefusalUnlocked(); accountName = (username ?? string.Empty).Trim(); accountPassword = password ?? string.Empty; accessToken = string.Empty; expires = DateTime.MinValue; restoreSessionUnlocked(saved); }
    }

    /// <summary>Provide the current opaque bearer value (renewing/resuming/signing in as needed); empty when there isn't one.</summary>
    public string access() {
        onConsole?.Invoke("Auth0 SDK: access");
        string a; List<Action> batch;
        // Swapping the list inside the lock hands each queued callback to exactly one caller, even
        // when two threads call access() together.
        lock (sync) { a = accessUnlocked(); batch = deferred; deferred = new List<Action>(); }
        runDeferred(batch);
        return a;
    }

    /// <summary>
    /// Must run with sync held; it performs network requests under the lock, so concurrent callers
    /// wait for one renewal or sign-in instead of starting their own.
    /// </summary>
    string accessUnlocked() {
        onConsole?.Invoke("Auth0 SDK: accessUnlocked");
        if (accessToken.Length > 0 && cachedTokenUsable()) return accessToken;                  // current value still usable
        if (refreshCredential.Length > 0) {
            if (renewSession()) return accessToken;                                             // renewed
            // If renewSession rejected and dropped the credential, this check fails and control
            // falls straight through to a page sign-in.
            if (refreshCredential.Length > 0 && !noteFailStreak()) return string.Empty;          // renewal failing only briefly: no fresh sign-in yet
        }
        // uiLogin is where the refusal and back-off windows are enforced; refresh grants above are
        // not held back by backoffUntil.
        if (!uiLogin()) return string.Empty;                                                    // no account/session or the sign-in failed
        return accessToken;
    }

    public void clearRefusal() {
        onConsole?.Invoke("Auth0 SDK: clearRefusal");
        lock (sync) { clearRefusalUnlocked(); }                                                  // the next access() retries
    }

    void clearRefusalUnlocked() {
        onConsole?.Invoke("Auth0 SDK: clearRefusalUnlocked");
        // Resets the refusal window, the back-off and the failure streak together, so neither the
        // page sign-in nor the renewal escalation carries over.
        refusedUntil = 0; lastReminder = 0; backoffUntil = 0; backoffSeconds = 0; failStreakStart = 0; failStreak = 0;
    }

    static double elapsedSeconds() { return clock.Elapsed.TotalSeconds; }                        // monotonic seconds; the throttles are immune to wall-clock steps

    /// <summary>
    /// Accepts a remaining time in (0, lifetime + 5]. For example, with expires_in 3600 the
    /// lifetime is 3540, so a value above 3545 is rejected; a backward clock step of ten minutes
    /// leaves about 4140 seconds and also forces a renewal.
    /// </summary>
    bool cachedTokenUsable() {
        double left = (expires - DateTime.UtcNow).TotalSeconds;
        return left > 0 && left <= lifetime + 5;                                                 // also rejects a wall clock that stepped back
    }

    /// <summary>
    /// Returns true only after at least 5 consecutive renewal failures spanning 15 minutes. A fifth
    /// failure at minute 3 still returns false; a later failure at minute 16 returns true and
    /// resets the streak, allowing one page sign-in. applyTokenUnlocked resets the streak on any
    /// success.
    /// </summary>
    bool noteFailStreak() {
        double now = elapsedSeconds();
        if (failStreak == 0) failStreakStart = now;                                              // window opens at the first failure
        failStreak++;
        onConsole?.Invoke(string.Format("Auth0 SDK: failStreakNoted <streak={0}> <elapsed={1}s>", failStreak, now - failStreakStart));
        if (failStreak < 5 || now - failStreakStart < 15 * 60) return false;                     // below threshold: recorded, keep probing
        failStreak = 0;
        return true;
    }

    void applyThrottleUnlocked(HttpSession http) {
        onConsole?.Invoke("Auth0 SDK: applyThrottleUnlocked");
        int wait = http != null && http.Answered && http.Status == 429 ? 300 : 60;                // 300 s after HTTP 429, else 60 s
        // Escalation starts at 300 s after a 429 and at 60 s otherwise, then doubles, never
        // dropping below the new wait and capped at 900. A run of 429s gives 300, 600, 900, 900;
        // plain failures give 60, 120, 240, 480, 900. Only a success or clearRefusal resets it.
        backoffSeconds = backoffSeconds <= 0 ? wait : Math.Min(900, Math.Max(wait, backoffSeconds * 2));
        backoffUntil = elapsedSeconds() + backoffSeconds;
        // Lets uiLogin know this failure already has its back-off.
        failureRecorded = true;
        onConsole?.Invoke(string.Format("Auth0 SDK: oauthBackoff <{0}s>", backoffSeconds));
    }

    void runDeferred(List<Action> batch) {
        onConsole?.Invoke(string.Format("Auth0 SDK: runDeferred <callbacks={0}>", batch.Count));
        foreach (Action a in batch) {                                                            // outside the lock, so host handlers may call back in
            // One callback throwing is reported to onException and does not stop the rest of the
            // batch.
            try { a(); } catch (Exception e) { onException?.Invoke("Auth0 SDK: a deferred host callback", e); }
        }
    }

    void queueError(string text) {
        onConsole?.Invoke("Auth0 SDK: queueError " + text);
        Action<string> handler = onError;
        // The handler is captured now, so the one set at queue time runs even if onError is
        // replaced before the batch is drained; with no handler the text only reaches the console.
        if (handler != null) deferred.Add(delegate() { handler(text); });
    }

    /// <summary>
    /// Separates transient outcomes from account verdicts: a 503 or no answer counts as failure,
    /// while a 401 or 403 does not and is left to the caller to judge.
    /// </summary>
    internal static bool IsFailure(HttpSession http) {
        int s = http.Status;
        return !http.Answered || s == 429 || s >= 500;                                           // no answer, rate limit or server outage: not an account verdict
    }

    /// <summary>Drop the cached bearer value so it is re-acquired.</summary>
    public void invalidate() {
        onConsole?.Invoke("Auth0 SDK: invalidate");
        // Leaves the token text and the refresh credential in place; an expiry of MinValue makes
        // cachedTokenUsable fail, so the next access() renews.
        lock (sync) { expires = DateTime.MinValue; }
    }

    /// <summary>
    /// Accepts refreshToken or refreshToken|key. With DPoP off, "abc" restores refresh token abc.
    /// With DPoP on, "abc" or a key that fromPrivate rejects restores nothing, so a fresh sign-in
    /// follows. An empty or null value also restores nothing.
    /// </summary>
    void restoreSessionUnlocked(string saved) {
        onConsole?.Invoke("Auth0 SDK: restoreSessionUnlocked");
        refreshCredential = string.Empty;
        dpopKey = null;
        token = string.Empty;
        // Split always yields at least one element, so parts[0] exists even for an empty string.
        string[] parts = (saved ?? string.Empty).Trim().Split('|');
        if (parts[0].Length == 0) return;                                                        // nothing stored: a first sign-in
        if (useDPoP) { dpopKey = parts.Length > 1 ? P256Key.fromPrivate(parts[1]) : null; if (dpopKey == null) return; }   // a DPoP-bound refresh token is useless without its key
        refreshCredential = parts[0];
        // Keeps the trimmed saved string so that applyTokenUnlocked compares new values against
        // what the host already has.
        token = saved.Trim();
    }

    /// <summary>
    /// Forgets only the refresh credential and cached token, so accessUnlocked falls through to a
    /// page sign-in on this call.
    /// </summary>
    void dropSessionUnlocked() {
        onConsole?.Invoke("Auth0 SDK: dropSessionUnlocked");
        refreshCredential = string.Empty;
        accessToken = string.Empty;
        expires = DateTime.MinValue;
    }

    /// <summary>
    /// Returns false with no state change when the body is empty, unparsable or lacks access_token.
    /// On success it resets back-off and the failure streak. The lifetime is expires_in minus 60
    /// with a floor of 60: 3600 gives 3540, 90 gives 60, and a missing value gives 3540.
    /// </summary>
    bool applyTokenUnlocked(string body) {
        onConsole?.Invoke("Auth0 SDK: applyTokenUnlocked");
        SOLNOTECAuth0Token r = null;
        try { r = JsonConvert.DeserializeObject<SOLNOTECAuth0Token>(body ?? string.Empty); }
        catch { }
        if (string.IsNullOrEmpty(r?.access_token)) return false;
        accessToken = r.access_token;
        lifetime = Math.Max(60, (r.expires_in ?? 3600) - 60);                                   // a little early
        expires = DateTime.UtcNow.AddSeconds(lifetime);
        backoffUntil = 0; backoffSeconds = 0; failStreak = 0;
        if (!string.IsNullOrEmpty(r.refresh_token)) refreshCredential = r.refresh_token;         // rotated refresh token
        // Builds the persisted form, refreshToken|key under DPoP and the bare refresh token
        // otherwise, mirroring what restoreSessionUnlocked parses.
        string withKey = useDPoP && dpopKey != null ? refreshCredential + "|" + dpopKey.privateKey : refreshCredential;   // a rotated credential keeps its DPoP key
        // onToken fires only when that persisted string changes, for example when the server
        // rotates the refresh token or a new sign-in brings a new key.
        if (withKey != token) {
            token = withKey;
            // hand the new value back so a host that remembers it elsewhere can keep it there
            Action<string> handler = onToken;
            if (handler != null) deferred.Add(delegate() { handler(withKey); });
        }
        return true;
    }

    /// <summary>
    /// Runs under sync with its own connection, which is disposed before it returns. A transient
    /// failure keeps the credential for the next try; any other rejection drops it.
    /// </summary>
    bool renewSession() {
        onConsole?.Invoke("Auth0 SDK: refreshToken");
        using (HttpSession http = openConnection()) {
            var values = new Dictionary<string, string>() {
                { "grant_type", "refresh_token" }, { "client_id", appClientId }, { "refresh_token", refreshCredential }
            };
            string body = tokenRequest(http, values);
            if (applyTokenUnlocked(body)) return true;
            int status = http.Status;
            if (IsFailure(http)) { queueError("Auth0 SDK: oauthRefresh " + (http.Answered ? string.Format("status={0}", status) : http.NoAnswerReason)); }  // transient: the session is kept
            else { onConsole?.Invoke(string.Format("Auth0 SDK: sessionInvalidRenew <{0}>", status)); dropSessionUnlocked(); }     // refresh token rejected: forget it
        }
        return false;
    }

    /// <summary>
    /// Posts the grant as JSON and makes at most two attempts. With DPoP on, a first reply of 400
    /// containing use_dpop_nonce supplies a DPoP-Nonce header, and the request is repeated with a
    /// fresh proof carrying that nonce. Whatever the second reply is gets returned. Without DPoP,
    /// or without the nonce header, only one request is made.
    /// </summary>
    string tokenRequest(HttpSession http, Dictionary<string, string> values) {
        onConsole?.Invoke("Auth0 SDK: tokenRequest " + values["grant_type"]);
        string body, dpopNonce;
        int attempt;
        var post = new Dictionary<string, string>() { { "Content-Type", "application/json" } };
        if (tokenAgent.Length > 0) post["User-Agent"] = tokenAgent;
        string endpoint = authBase + "oauth/token";
        string payload = JsonConvert.SerializeObject(values);
        dpopNonce = string.Empty; body = string.Empty;
        for (attempt = 0; attempt < 2; attempt++) {
            // The headers are rebuilt from post on each attempt so the first attempt's proof is
            // never reused.
            var all = new Dictionary<string, string>(post);
            if (useDPoP) all["DPoP"] = dpopProof("POST", endpoint, dpopNonce);
            body = http.postString(endpoint, payload, all, "application/json");
            if (!useDPoP || http.Status != 400 || !body.Contains("use_dpop_nonce")) break;
            dpopNonce = headerValue(http, "DPoP-Nonce"); if (dpopNonce.Length == 0) break;      // the server hands the proof nonce back on the 400
        }
        return body;
    }

    static string headerValue(HttpSession http, string name) {
        // Returns the first value of the named response header, or empty when there is no response
        // or no such header.
        if (http.Response != null && http.Response.Headers.TryGetValues(name, out IEnumerable<string> values)) return values.FirstOrDefault() ?? string.Empty;
        return string.Empty;
    }

    /// <summary>
    /// Writes only the public coordinates, with members in alphabetical order and no whitespace, so
    /// the same key always yields the same text. It serves both as the proof header's jwk and as
    /// the thumbprint input.
    /// </summary>
    string jwkJson() {
        // RFC 7638
        return "{\"crv\":\"P-256\",\"kty\":\"EC\",\"x\":\"" + P256Key.base64Url(dpopKey.x) + "\",\"y\":\"" + P256Key.base64Url(dpopKey.y) + "\"}";
    }

    /// <summary>
    /// Sent as dpop_jkt on the authorize request, so the issued code can only be redeemed with
    /// proofs from this key.
    /// </summary>
    string jwkThumbprint() {
        // RFC 9449
        return P256Key.base64Url(Sha256Hasher.hash(jwkJson()));
    }

    /// <summary>
    /// Builds a compact token as header.payload.signature, each part base64url-encoded, and signs
    /// the ASCII bytes of header.payload with dpopKey, which must be set. The iat claim is in Unix
    /// seconds, jti is a new GUID so every proof is unique, and the nonce claim appears only when
    /// the server has supplied one.
    /// </summary>
    string dpopProof(string method, string url, string nonce) {
        onConsole?.Invoke("Auth0 SDK: dpopProof " + method + " " + url + StringLookup.od(1653431095) + nonce);
        long iat = (long) (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        string headerJson = "{\"alg\":\"ES256\",\"typ\":\"dpop+jwt\",\"jwk\":" + jwkJson() + "}";
        string payloadJson = string.Format("{{\"jti\":\"{0}\",\"htm\":\"{1}\",\"htu\":\"{2}\",\"iat\":{3}",
            Guid.NewGuid(), method, url, iat) + (nonce.Length > 0 ? ",\"nonce\":\"" + nonce + "\"" : string.Empty) + "}";
        string h = P256Key.base64Url(Encoding.UTF8.GetBytes(headerJson)), pl = P256Key.base64Url(Encoding.UTF8.GetBytes(payloadJson));
        byte[] signature = dpopKey.sign(Encoding.ASCII.GetBytes(h + "." + pl));
        return h + "." + pl + "." + P256Key.base64Url(signature);
    }

    /// <summary>
    /// Produces random bytes from the system cryptographic generator, base64url-encoded; used for
    /// the PKCE verifier and the state value.
    /// </summary>
    static string randomUrlSafe(int byteCount) {
        var bytes = new byte[byteCount];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return P256Key.base64Url(bytes);
    }

    /// <summary>Percent-encode name/value pairs as an <c>application/x-www-form-urlencoded</c> body.</summary>
    /// <param name="pairs">Alternating name, value.</param>
    /// <returns>The encoded form body.</returns>
    public static string form(params string[] pairs) { return HttpSession.form(pairs); }

    /// <summary>
    /// Reads the value from the landed URL's query first, then from a hidden input in the page. For
    /// example, a query of ?state=abc&amp;x=1 gives abc, and name="state" value="a&amp;amp;b" in
    /// the page gives a&amp;b. The token is placed into the pattern unescaped, so it must be a
    /// plain word.
    /// </summary>
    static string formParameter(Uri landed, string page, string token) {
        Match m = Regex.Match(landed?.Query ?? string.Empty, @"[?&]" + token + @"=([^&#]+)");
        if (m.Success) return Uri.UnescapeDataString(m.Groups[1].Value);
        m = Regex.Match(page ?? string.Empty, "name=\"" + token + @"""\s+value=""([^""]*)""");
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : string.Empty;
    }

    /// <summary>
    /// The caller owns and disposes the returned session; pageAgent is applied as a default header
    /// so every page request carries it.
    /// </summary>
    HttpSession openConnection() {
        var http = new HttpSession(true, false);                                                // one connection for the whole sign-in
        http.onConsole = onConsole;
        http.onException = onException;
        http.Link(authBase, timeout, "text/html");
        if (pageAgent.Length > 0) http.AddDefaultHeader("User-Agent", pageAgent);
        return http;
    }

    /// <summary>
    /// Posts back to the landed page's own URL, query included, with Origin and Referer derived
    /// from it, as a browser form submission would.
    /// </summary>
    string postForm(HttpSession http, Uri target, string body) {
        var headers = new Dictionary<string, string>() {
            { "Origin", target.Scheme + "://" + target.Host }, { "Referer", target.AbsoluteUri }
        };
        return http.postString(target.AbsoluteUri, body, headers, StringLookup.od(1653431757));
    }

    /// <summary>
    /// Opens a refusal window of refusedMinutes, 900 s at the default 15, and clears any back-off
    /// because the refusal supersedes it. It sets failureRecorded so uiLogin adds no throttle on
    /// top. It always returns false so callers can return its result directly.
    /// </summary>
    bool loginRefused(string text) {
        onConsole?.Invoke("Auth0 SDK: loginRefused " + text);
        refusedUntil = elapsedSeconds() + refusedMinutes * 60.0; lastReminder = elapsedSeconds(); backoffUntil = 0; backoffSeconds = 0; failureRecorded = true;
        queueError(text);
        if (onInvalidLogin != null) deferred.Add(onInvalidLogin);                                 // only here: a refusal cause the user can fix
        return false;
    }

    /// <summary>
    /// Returns true and throttles only for transient outcomes; ordinary answers return false and
    /// are judged by the caller's page checks.
    /// </summary>
    bool uiFailure(HttpSession http, string where) {
        onConsole?.Invoke("Auth0 SDK: uiFailure " + where);
        if (!IsFailure(http)) return false;
        queueError(http.Answered ? string.Format("Auth0 SDK: login failed at {1} (HTTP {0})", http.Status, where) : "Auth0 SDK: login failed at " + where + ": " + http.NoAnswerReason + ";");
        applyThrottleUnlocked(http);                                                              // transient: throttled, not refused
        return true;
    }

    /// <summary>
    /// Checks the refusal window before the back-off, so a refused account gets reminders rather
    /// than silence.
    /// </summary>
    bool uiLogin() {
        // false on any failure
        onConsole?.Invoke("Auth0 SDK: uiLogin " + accountName);
        var now = elapsedSeconds();
        if (now < refusedUntil) {                                                                 // a wrong password is tried once, then protected for refusedMinutes
            onConsole?.Invoke(string.Format("Auth0 SDK: refusalCached <{0}s>", refusedUntil - now));
            if (now - lastReminder >= 60) { lastReminder = now; if (onInvalidLogin != null) deferred.Add(onInvalidLogin); }   // remind the host at most once a minute
            return false;
        }
        if (now < backoffUntil) { onConsole?.Invoke(string.Format("Auth0 SDK: backoffCached <{0}s>", backoffUntil - now)); return false; }
        // A new key is made at sign-in, so a failed attempt must not leave a held refresh token
        // paired with a key it was never bound to.
        var previousDpopKey = dpopKey;                                                            // restored if the attempt fails
        failureRecorded = false;
        bool ok = uiSignIn();
        if (!ok) dpopKey = previousDpopKey;
        // Covers failures that only queued an error, such as an unexpected page or an exception,
        // giving them a back-off with no status, which means 60 s or the next escalation.
        if (!ok && !failureRecorded) applyThrottleUnlocked(null);                                 // a failure not yet throttled
        return ok;
    }

    /// <summary>
    /// Steps in order: GET authorize to reach the identifier page, post the username, post the
    /// password, step past any intermediate pages, read the code from the final redirect, and
    /// exchange it with the PKCE verifier. Exceptions are reported to onException and return false.
    /// </summary>
    bool uiSignIn() {
        // full attempt; false on any failure
        onConsole?.Invoke("Auth0 SDK: uiSignIn " + accountName);
        try {
            // Clears the token first so a failed attempt never leaves a stale one looking valid.
            accessToken = string.Empty;
            expires = DateTime.MinValue;
            // Missing credentials count as a refusal, so the host gets onInvalidLogin rather than
            // silent back-off.
            if (accountName.Length == 0 || accountPassword.Length == 0) return loginRefused("Auth0 SDK: missing credentials - set Username/Password");

            if (useDPoP) dpopKey = P256Key.create();                                              // this sign-in's DPoP identity
            // The verifier stays in this method and the challenge derived from it is declared
            // S256, so only this attempt can redeem the code it yields.
            string verifier = randomUrlSafe(32);
            string challenge = P256Key.base64Url(Sha256Hasher.hash(Encoding.ASCII.GetBytes(verifier)));
            using (HttpSession http = openConnection()) {
                List<string> authorizeValues = new List<string>(){
                    "response_type", "code", "client_id", appClientId, "redirect_uri", callbackUri, "audience", apiAudience, "scope", requestedScope, "state", randomUrlSafe(32), "code_challenge", challenge, "code_challenge_method", "S256"
                };
                if (useDPoP) authorizeValues.AddRange(new string[]{ "dpop_jkt", jwkThumbprint() });
                foreach (KeyValuePair<string,string> opt in authorizeExtra) authorizeValues.AddRange(new string[]{ opt.Key, opt.Value });
                string page = http.getString("authorize?" + form(authorizeValues.ToArray()), 1);
                Uri uri = http.landed(ref page, 10);

                if (uiFailure(http, "authorize")) return false;
                // Anything other than the hosted identifier page aborts without a refusal; uiLogin
                // then applies back-off.
                if (uri == null || !uri.AbsolutePath.Contains("/u/login/identifier")) { queueError("Auth0 SDK: sign-in page did not open (" + (uri?.AbsolutePath ?? "no landing") + ");"); return false; }

                // Posts the username with the flags a browser without JavaScript or WebAuthn would
                // send, reusing the state read from this page.
                page = postForm(http, uri, form("state", formParameter(uri, page, "state"), "username", accountName, "js-available", "false", "webauthn-available", "false", "is-brave", StringLookup.od(1653367008), "webauthn-platform-available", "false", "action", "default"));
                uri = http.landed(ref page, 10);
                if (uiFailure(http, "identifier")) return false;
                if (uri == null) { queueError("Auth0 SDK: sign-in page unavailable"); return false; }
                if (!uri.AbsolutePath.Contains(StringLookup.od(1653431994))) {
                    if (uri.AbsolutePath.Contains("/u/login/identifier")) return loginRefused("Auth0 SDK: unknown login - check User/Password (wait a few minutes)");   // back on the identifier page: the account was not recognised
                    queueError("Auth0 SDK: account recognised, but could not continue to the password page (" + uri.AbsolutePath + ");"); return false;
                }

                // The password form repeats the username and takes the state from the page just
                // landed on.
                page = postForm(http, uri, form("state", formParameter(uri, page, "state"), "username", accountName, "password", accountPassword, "action", "default"));
                uri = http.landed(ref page, 10);
                // Up to three times, while the landed path still matches this page and the server
                // answered normally, posts the page's state back with action=default to step past
                // it; a fourth such page is left to the checks below.
                for (int back = 0; back < 3 && !IsFailure(http) && (uri?.AbsolutePath ?? string.Empty).Contains(StringLookup.od(1653428733)); back++) {
                    onConsole?.Invoke("Auth0 SDK: loginErrorBack " + uri.AbsolutePath + StringLookup.od(1653366905));
                    page = postForm(http, uri, form("state", formParameter(uri, page, "state"), "action", "default"));
                    uri = http.landed(ref page, 10);
                }
                if (uiFailure(http, "password")) return false;                                    // a 5xx here is transient, not a refusal
                if (uri == null) { queueError("Auth0 SDK: password page unavailable"); return false; }

                // The code is read only from the landed URL, since page is passed as null; a final
                // redirect ending in ?code=XYZ&state=... yields XYZ.
                string path = uri?.AbsolutePath ?? string.Empty, code = formParameter(uri, null, "code");
                // MFA, the password page and the error page are tested before the code, so each
                // opens a refusal window instead of a generic error.
                if (path.Contains("/mfa/")) return loginRefused("Auth0 SDK: MFA challenge - sign in interactively (e.g. mint a new wire message), then restart");
                if (path.Contains(StringLookup.od(1653431994))) return loginRefused(http.Status == 400 && !(page ?? string.Empty).Contains("Wrong email or password") ? "Auth0 SDK: the login page rejected your credentials (HTTP 400) - check User/Password (wait a few minutes)" : "Auth0 SDK: wrong password - check User/Password (wait a few minutes)");
                if (path.Contains("/u/login/error")) return loginRefused("Auth0 SDK: login error page: " + path + StringLookup.od(1653428339));
                if (code.Length == 0) { queueError("Auth0 SDK: the login did not complete (" + path + ");"); return false; }

                var values = new Dictionary<string, string>() {
                    { "grant_type", "authorization_code" }, { "client_id", appClientId }, { "code", code }, { "code_verifier", verifier }, { "redirect_uri", callbackUri }
                };
                // Clearing the credential during the exchange ensures a response without
                // refresh_token cannot pair the previous refresh token with this sign-in's new
                // key. The finally block restores it if the exchange fails.
                string savedSession = refreshCredential;                                          // restored if this exchange fails
                bool ok2 = false; string body = string.Empty;
                try { refreshCredential = string.Empty; body = tokenRequest(http, values); ok2 = applyTokenUnlocked(body); }
                finally { if (!ok2) refreshCredential = savedSession; }
                if (ok2) return true;
                // A code was obtained but not redeemed, so the attempt is throttled and the error
                // text carries the response body.
                applyThrottleUnlocked(http); queueError("Auth0 SDK: oauthToken " + (http.Answered ? string.Format(StringLookup.od(1653352630), http.Status) : http.NoAnswerReason) + " | " + body);
            }
        } catch (Exception e) {
            onException?.Invoke(StringLookup.od(1653429164), e);
        }
        return false;
    }
}

/// <summary>One Auth0 <c>/oauth/token</c> response (snake_case JSON per the OAuth 2.0 spec).</summary>
public class SOLNOTECAuth0Token {
    /// <summary>The issued credential.</summary>
    [JsonProperty("access_token")]
    public string access_token { get; set; }
    /// <summary>Long-lived grant for silent renewal, present when <c>offline_access</c> was requested.</summary>
    [JsonProperty("refresh_token")]
    public string refresh_token { get; set; }
    /// <summary>
    /// Lifetime of <c>access_token</c> in seconds. Nullable so an absent field can be told apart
    /// from zero; applyTokenUnlocked then assumes 3600.
    /// </summary>
    [JsonProperty("expires_in")]
    public int? expires_in { get; set; }
    /// <summary>Token type, normally Bearer.</summary>
    [JsonProperty("token_type")]
    public string token_type { get; set; }
}
}
