/*
 * Calls AWS Lambda over HTTPS with requests signed under AWS Signature Version 4. invokeLambda
 * posts to the regional invoke endpoint through one keep-alive connection used under a lock, while
 * getSigned opens a fresh connection for each GET. Both first call signHeaders, which builds the
 * canonical request and passes it to DeriveSignature for the signature. Each call resets Answered,
 * Status, Succeeded and NoAnswerReason and then sets them from its own outcome, so they describe
 * the most recent call on this instance.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using HttpSession = SOLNOTEC.Support.SOLNOTECHttp;

namespace SOLNOTEC.Support {
public class AwsLambdaClient : IDisposable {
    readonly object sync = new object();                                        // guards the keep-alive connection below
    HttpSession connection;                                                     // keep-alive connection to the Lambda host, reused across invokes
    /// <summary>
    /// The host the keep-alive connection is linked to; starting empty makes the first invoke link
    /// it.
    /// </summary>
    string linkedHost = string.Empty;
    Action<string> consoleHandler;
    public Action<string,Exception> onException;

    /// <summary>
    /// Outcome of the last call, reset to no answer at the start of each.
    /// </summary>
    public bool Answered { get; private set; }
    public int Status { get; private set; }
    public bool Succeeded { get; private set; }
    public string NoAnswerReason { get; private set; } = string.Empty;
    /// <summary>SDK trace → the device runtime.</summary>
    public Action<string> onConsole {
        get { return consoleHandler; }
        // Stores the handler under the lock and passes it to the live connection too, so a handler
        // set after the first invoke still receives that connection's trace.
        set {
            HttpSession current;
            lock (sync) { consoleHandler = value; current = connection; }
            if (current != null) current.onConsole = value;
        }
    }

    /// <summary>Invoke a Lambda function through the regional Lambda API.</summary>
    /// <param name="region">AWS region.</param>
    /// <param name="function">Function name.</param>
    /// <param name="payload">JSON request body.</param>
    /// <param name="accessKey">Credential access key.</param>
    /// <param name="secretKey">Credential secret key.</param>
    /// <param name="sessionToken">Optional credential session token.</param>
    /// <returns>The response body, or null on failure.</returns>
    public string invokeLambda(string region,string function,string payload,string accessKey,string secretKey,string sessionToken="") {
        onConsole?.Invoke("AWS SDK: invokeLambda " + region + " " + function);
        // The path has a fixed API version segment with the function name inserted as given;
        // function f gives /2015-03-31/functions/f/invocations.
        string host="lambda."+region+".amazonaws.com",uri="/2015-03-31/functions/"+function+"/invocations";
        // RequestResponse asks for a synchronous invoke whose body carries the function's result.
        return invokeLambdaHost(host,uri,"lambda",region,payload,accessKey,secretKey,sessionToken,
            new Dictionary<string,string>(){{"X-Amz-Invocation-Type","RequestResponse"}});
    }

    /// <summary>Fetch <c>https://&lt;host&gt;&lt;path&gt;</c> via GET with SigV4-signed headers.</summary>
    /// <param name="host">Hostname.</param>
    /// <param name="path">Path including query string if any.</param>
    /// <param name="service">SigV4 service name (<c>"lambda"</c> for Function URLs).</param>
    /// <param name="region">AWS region.</param>
    /// <param name="keys">Credential set.</param>
    /// <returns>Response body, or null on failure.</returns>
    public string getSigned(string host, string path, string service, string region, SOLNOTECAwsKeys keys) {
        onConsole?.Invoke("AWS SDK: getSigned " + host + path);
        // Results are reset before the keys check, so a null keys argument leaves Answered false
        // and Status 0.
        Answered = false; Status = 0; Succeeded = false; NoAnswerReason = string.Empty;
        if (keys == null) return null;
        try {
            // Canonical URI/query are taken from path verbatim (caller produces SigV4-canonical form)
            var headers = signHeaders(
                "GET",
                host,
                path,
                /* canonicalQuery */ "",
                /* body */ "",
                service,
                region,
                keys.AccessKey,
                keys.SecretKey,
                keys.SessionToken);
            // A session per call, disposed on return, so GETs never share the invoke connection or
            // its lock.
            using (var http = new HttpSession(false, true)) {
                http.onConsole = onConsole;
                http.onException = onException;
                http.Link("https://" + host + "/", 0, "application/json");
                // The signed headers become default headers because getString takes no per-request
                // headers.
                foreach (var kv in headers) http.AddDefaultHeader(kv.Key, kv.Value);
                // The leading slash is trimmed because the linked base already ends in one.
                var body = http.getString(path.TrimStart('/'), 1);
                Answered = http.Answered; Status = http.Status;
                Succeeded = http.Succeeded; NoAnswerReason = http.NoAnswerReason;
                return http.Succeeded ? body : null;
            }
        } catch (Exception e) {
            onException?.Invoke("AWS SDK: getSigned lambda", e);
        }
        return null;
    }

    /// <summary>
    /// Linking, posting and copying the results all happen under one lock, so concurrent invokes
    /// are serialized on the shared connection and each result set comes from the same request.
    /// </summary>
    string invokeLambdaHost(string host,string canonicalUri,string service,string region,string payload,string accessKey,string secretKey,string sessionToken="",Dictionary<string,string> extraHeaders=null) {
        onConsole?.Invoke("AWS SDK: invokeLambdaHost " + host + canonicalUri);
        lock (sync) { Answered=false;Status=0;Succeeded=false;NoAnswerReason=string.Empty; }   // never between another invoke's copies below
        try {
            var headers=signHeaders("POST",host,canonicalUri,"",payload??string.Empty,service,region,accessKey,secretKey,sessionToken);
            if (extraHeaders!=null) foreach (var kv in extraHeaders) headers[kv.Key]=kv.Value;   // caller overrides the signed defaults
            string body;
            lock (sync) {
                if (connection==null) { connection=new HttpSession(false,true); connection.onConsole=onConsole; connection.onException=onException; }
                // Re-links only when the host changes; calls to the same host keep the open
                // connection.
                if (linkedHost!=host) { connection.Link("https://"+host+"/",0,"application/json"); linkedHost=host; }   // keep-alive across calls
                body=connection.postString(canonicalUri.TrimStart('/'),payload??string.Empty,headers,"application/json");
                Answered=connection.Answered;Status=connection.Status;Succeeded=connection.Succeeded;NoAnswerReason=connection.NoAnswerReason;
                return connection.Succeeded?body:null;                             // never hand back a stale body
            }
        } catch (Exception e) { onException?.Invoke("AWS SDK: lambda host invoke",e); }
        return null;
    }

    /// <summary>The headers SigV4 signing produces for a request.</summary>
    /// <param name="method">HTTP method.</param>
    /// <param name="host">Hostname.</param>
    /// <param name="canonicalUri">Canonical URI.</param>
    /// <param name="canonicalQuery">Canonical query string.</param>
    /// <param name="body">Request body.</param>
    /// <param name="service">SigV4 service name.</param>
    /// <param name="region">AWS region.</param>
    /// <param name="accessKey">Credential access key.</param>
    /// <param name="secretKey">Credential secret key.</param>
    /// <param name="sessionToken">Optional credential session token.</param>
    /// <returns>Dictionary of signed header name → value.</returns>
    public Dictionary<string,string> signHeaders(string method,string host,string canonicalUri,string canonicalQuery,
                                                 string body,string service,string region,
                                                 string accessKey,string secretKey,string sessionToken="") {
        // The canonical request is six newline-separated parts: method, URI, query, the header
        // block, the signed-header list, and a value derived from the body. Content-type is signed
        // as application/json, so the request must send exactly that type, and the body sent must
        // be exactly the one signed. Header names are lower case and sorted; a session token adds
        // x-amz-security-token to both the block and the list.
        onConsole?.Invoke("AWS SDK: signHeaders " + service);
        string amzDate,dateStamp;
        GetAmzDates(out amzDate,out dateStamp);
        string scope=BuildCredentialScope(dateStamp,region,service);
        string payloadHash=SOLNOTECCopy.ToHex(Sha256Hasher.hash(body??string.Empty),false,string.Empty);
        bool haveToken=!string.IsNullOrEmpty(sessionToken);
        string signedHeaders=haveToken?"content-type;host;x-amz-date;x-amz-security-token":"content-type;host;x-amz-date";
        string canonicalHeaders="content-type:application/json\nhost:"+host+"\nx-amz-date:"+amzDate+"\n";
        if (haveToken) canonicalHeaders+="x-amz-security-token:"+sessionToken+"\n";
        // The header block already ends in a newline, so the extra one here leaves the blank line
        // the scheme expects between headers and the signed list.
        string canonicalRequest=method+"\n"+canonicalUri+"\n"+canonicalQuery+"\n"+canonicalHeaders+"\n"+signedHeaders+"\n"+payloadHash;
        string auth=DeriveSignature(secretKey,amzDate,dateStamp,region,service,canonicalRequest);
        var result=new Dictionary<string,string>{ {"X-Amz-Date",amzDate},
            {"Authorization","AWS4-HMAC-SHA256 Credential="+accessKey+"/"+scope+", SignedHeaders="+signedHeaders+", Signature="+auth} };
        if (haveToken) result["X-Amz-Security-Token"]=sessionToken;
        return result;
    }

    /// <summary>The SigV4 timestamp and date stamp for now (UTC).</summary>
    internal static void GetAmzDates(out string amzDate,out string dateStamp) {
        DateTime now=DateTime.UtcNow;
        // Both strings come from one reading of the clock, so they cannot disagree across midnight
        // UTC.
        amzDate=now.ToString("yyyyMMdd'T'HHmmss'Z'",CultureInfo.InvariantCulture);
        dateStamp=now.ToString("yyyyMMdd",CultureInfo.InvariantCulture);
    }

    /// <summary>The SigV4 credential scope.</summary>
    internal static string BuildCredentialScope(string dateStamp,string region,string service) {
        return dateStamp+"/"+region+"/"+service+"/aws4_request";
    }

    /// <summary>Derives the SigV4 signing key and signs the string-to-sign built over the canonical request.</summary>
    internal static string DeriveSignature(string secretKey,string amzDate,string dateStamp,string region,string service,string canonicalRequest) {
        string stringToSign=StringLookup.od(1653429557)+amzDate+"\n"+BuildCredentialScope(dateStamp,region,service)+"\n"+SOLNOTECCopy.ToHex(Sha256Hasher.hash(canonicalRequest),false,string.Empty);
        // The key is chained from AWS4 plus the secret through the date, region, service and
        // aws4_request, in that fixed order; the final step over the string-to-sign gives the
        // signature in hex.
        var k=Sha256Hasher.hmac(Encoding.UTF8.GetBytes("AWS4"+secretKey),dateStamp);
        k=Sha256Hasher.hmac(k,region);k=Sha256Hasher.hmac(k,service);k=Sha256Hasher.hmac(k,"aws4_request");
        return SOLNOTECCopy.ToHex(Sha256Hasher.hmac(k,stringToSign),false,string.Empty);
    }

    public void Dispose() {
        onConsole?.Invoke(StringLookup.od(1653429503));
        // Releases the keep-alive connection held for invokes, once no invoke is using it, and
        // forgets its host so a later invoke links a new one.
        lock (sync) { connection?.Dispose(); connection=null; linkedHost=string.Empty; }
    }
}
}
