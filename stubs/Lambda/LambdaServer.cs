/*
 * Stand-in for AWS Lambda's regional HTTPS API (lambda.<region>.amazonaws.com), as AwsLambdaClient
 * calls it: a synchronous invoke at POST /2015-03-31/functions/{name}/invocations and a signed GET
 * of any other path. It serves HTTPS on 127.0.0.1 with a self-signed certificate made at start.
 * It checks only the shape of the SigV4 headers (credential scope, signed header list, date, token).
 * The signature itself cannot be verified: the client's string-to-sign begins with a hidden line,
 * so the expected value cannot be recomputed here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stubs
{
    public sealed class LambdaServer : IDisposable
    {
        // Credential=<access>/<yyyyMMdd>/<region>/<service>/aws4_request, the client's signed list
        // (the token only when it sends one) and a lower-case hex HMAC-SHA256.
        static readonly Regex AuthShape = new Regex(@"^AWS4-HMAC-SHA256 Credential=([^/\s,]+)/(\d{8})/[^/\s,]+/[^/\s,]+/aws4_request, SignedHeaders=content-type;host;x-amz-date(;x-amz-security-token)?, Signature=[0-9a-f]{64}$");

        // The functions this stand-in hosts: each takes the payload text and returns its result.
        static readonly Dictionary<string, Func<string, string>> Functions = new Dictionary<string, Func<string, string>>
        {
            { "echo", payload => payload },
            { "sum", payload => JsonSerializer.Deserialize<double[]>(payload).Sum().ToString(CultureInfo.InvariantCulture) },
        };

        WebApplication app;
        int connections;

        /// <summary>The port listened on (the one picked when Start was given 0).</summary>
        public int Port { get; private set; }
        /// <summary>TCP connections accepted so far, so a test can see a connection kept alive.</summary>
        public int Connections { get { return Volatile.Read(ref connections); } }

        /// <summary>
        /// Listens on 127.0.0.1:port (0 picks a free port; 443 for invokeLambda through an /etc/hosts
        /// line) with a certificate naming 127.0.0.1, localhost and the given host names.
        /// </summary>
        public static LambdaServer Start(int port, params string[] hostNames)
        {
            var server = new LambdaServer();
            X509Certificate2 certificate = Certificate(hostNames);
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, listen =>
            {
                // Counted before TLS, so each count is one TCP connection.
                listen.Use(next => connection => { Interlocked.Increment(ref server.connections); return next(connection); });
                listen.UseHttps(certificate);
            }));
            WebApplication app = builder.Build();
            app.Use(async (c, next) =>
            {
                string refusal = Refusal(c.Request);
                if (refusal == null) await next(c);
                else await Json(c, 403, new { message = refusal });
            });
            app.MapPost("/2015-03-31/functions/{name}/invocations", Invoke);
            app.MapGet("/{**path}", c => Json(c, 200, new { path = c.Request.Path.Value + c.Request.QueryString.Value, accessKey = AuthShape.Match(c.Request.Headers.Authorization.ToString()).Groups[1].Value }));
            app.StartAsync().GetAwaiter().GetResult();
            server.app = app;
            server.Port = new Uri(app.Urls.First()).Port;
            return server;
        }

        /// <summary>Why the request's SigV4 headers are not well formed, or null when they are.</summary>
        static string Refusal(HttpRequest request)
        {
            Match m = AuthShape.Match(request.Headers.Authorization.ToString());
            if (!m.Success) return "Authorization header is missing or not a well-formed AWS4-HMAC-SHA256 header";
            string amzDate = request.Headers["X-Amz-Date"].ToString();
            if (!DateTime.TryParseExact(amzDate, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                return "X-Amz-Date must be yyyyMMddTHHmmssZ";
            if (!amzDate.StartsWith(m.Groups[2].Value, StringComparison.Ordinal)) return "X-Amz-Date is not on the credential scope date";
            if (m.Groups[3].Success && request.Headers["X-Amz-Security-Token"].ToString().Length == 0)
                return "x-amz-security-token is signed but X-Amz-Security-Token is missing";
            // The body is signed as application/json, so any other type would break a real signature.
            if (HttpMethods.IsPost(request.Method) && request.ContentType != "application/json")
                return "Content-Type must be application/json, as signed";
            return null;
        }

        static async Task Invoke(HttpContext c)
        {
            string name = (string)c.Request.RouteValues["name"];
            if (!Functions.TryGetValue(name, out Func<string, string> function))
            {
                await Json(c, 404, new { Type = "User", message = "Function not found: " + name });
                return;
            }
            string payload = await new StreamReader(c.Request.Body).ReadToEndAsync();
            string result;
            try { result = function(payload); }
            catch (Exception) { await Json(c, 400, new { Type = "User", message = "Payload does not suit function " + name }); return; }
            c.Response.ContentType = "application/json";
            await c.Response.WriteAsync(result);
        }

        static Task Json(HttpContext c, int status, object value)
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json";
            return c.Response.WriteAsync(JsonSerializer.Serialize(value));
        }

        static X509Certificate2 Certificate(string[] hostNames)
        {
            using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var request = new CertificateRequest("CN=Lambda stand-in", key, HashAlgorithmName.SHA256);
                var names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Loopback);
                names.AddDnsName("localhost");
                foreach (string h in hostNames) names.AddDnsName(h);
                request.CertificateExtensions.Add(names.Build());
                using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
                {
                    // Re-loaded from PKCS#12 so the TLS stack gets a private key it can always use.
                    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
                }
            }
        }

        public void Dispose()
        {
            app.StopAsync().GetAwaiter().GetResult();
            app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        /// <summary>Lambda [port (443)] [host name... (lambda.test-local-1.amazonaws.com)]; Ctrl+C stops.</summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 443;
            string[] names = args.Length > 1 ? args.Skip(1).ToArray() : new[] { "lambda.test-local-1.amazonaws.com" };
            using (LambdaServer server = Start(port, names))
            {
                Console.WriteLine("Lambda stand-in on https://127.0.0.1:" + server.Port + "/");
                server.app.WaitForShutdown();
            }
        }
    }
}
