/*
 * Exercises the Lambda and Auth0 clients against local test servers, checking their results,
 * connection reuse and every callback they make. One Lambda client is shared by all facts of an
 * instance. Each Auth0 fact starts its own tenant server and builds a client through auth0(),
 * whose callbacks fill the errors, tokens and trace lists and count invalid logins.
 * nullsWhileReset races a second thread against the shared Lambda client, to show that each call's
 * result survives another call resetting the client's state. Dispose releases the Lambda client
 * and the tenant, which stays null in facts that never start one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SOLNOTEC.Support;
using Stubs;
using Xunit;

/// <summary>The Lambda and Auth0 clients against their stand-ins.</summary>
public sealed class CloudClientTests : IDisposable
{
    /// <summary>
    /// The region is part of the host name the Lambda server listens under,
    /// lambda.test-local-1.amazonaws.com.
    /// </summary>
    private const string Region = "test-local-1";
    private readonly AwsLambdaClient lambda = new AwsLambdaClient();
    /// <summary>
    /// Each list gathers one callback's arguments in the order they arrive, so facts can assert
    /// both counts and sequence.
    /// </summary>
    private readonly List<string> errors = new List<string>(), tokens = new List<string>(), trace = new List<string>();
    private int invalidLogins;
    private Auth0TenantServer tenant;

    public void Dispose()
    {
        lambda.Dispose();
        tenant?.Dispose();
    }

    // A client on the running tenant (or on url), with every callback recorded.
    private SOLNOTECAuth0 auth0(string url = null)
    {
        // When url is given, tenant may be null, so the redirect falls back to a fixed loopback
        // callback. When url is null, a tenant must already be started, or tenant.BaseUrl throws.
        SOLNOTECAuth0 a = new SOLNOTECAuth0(url ?? tenant.BaseUrl, "test-client", tenant?.RedirectUri ?? "http://127.0.0.1/callback", "api", "openid offline_access");
        a.onError = errors.Add;
        a.onToken = tokens.Add;
        a.onInvalidLogin = () => invalidLogins++;
        a.onConsole = trace.Add;
        return a;
    }

    // How many of 100 calls give null while another thread keeps resetting the client's results
    // (a keyless getSigned resets them and returns at once).
    private int nullsWhileReset(Func<string> call)
    {
        bool stop = false;
        // Volatile.Read keeps the loop seeing the flag that the test thread sets.
        Thread resetter = new Thread(() => { while (!Volatile.Read(ref stop)) lambda.getSigned("unused", "/", "lambda", Region, null); });
        resetter.Start();
        // A hundred calls give the race many chances: any null means a result was read from shared
        // state that the resetter had cleared.
        int nulls = Enumerable.Range(0, 100).Count(i => call() == null);
        Volatile.Write(ref stop, true);
        // Joining before returning keeps the resetter from touching the client after the fact ends
        // and Dispose runs.
        resetter.Join();
        return nulls;
    }

    [Fact]
    public void InvokeLambdaReturnsTheResultOverOneKeptConnection()
    {
        // The server listens on port 443 under the endpoint name built from Region, which is where
        // invokeLambda connects.
        using (LambdaServer server = LambdaServer.Start(443, "lambda.test-local-1.amazonaws.com"))
        {
            Assert.Equal("6", lambda.invokeLambda(Region, "sum", "[1,2,3]", "AKIDTEST", "secret"));
            Assert.True(lambda.Succeeded);
            Assert.Equal("{\"a\":1}", lambda.invokeLambda(Region, "echo", "{\"a\":1}", "AKIDTEST", "secret", "session"));
            // Two invokes, one of them with a session token, share a single connection.
            Assert.Equal(1, server.Connections);
            // Each invoke's result comes from its own request, whatever another call does meanwhile.
            Assert.Equal(0, nullsWhileReset(() => lambda.invokeLambda(Region, "sum", "[1,2,3]", "AKIDTEST", "secret")));
        }
    }

    [Fact]
    public void InvokeLambdaRefusalGivesNullWithTheStatus()
    {
        using (LambdaServer server = LambdaServer.Start(443, "lambda.test-local-1.amazonaws.com"))
        {
            Assert.Null(lambda.invokeLambda(Region, "missing", "{}", "AKIDTEST", "secret"));
            // A non-2xx answer still counts as answered but yields a null result, and Status
            // carries the 404.
            Assert.True(lambda.Answered);
            Assert.Equal(404, lambda.Status);
            // An empty access key leaves the credential scope malformed: refused before the function runs.
            Assert.Null(lambda.invokeLambda(Region, "sum", "[1]", "", "secret"));
            Assert.True(lambda.Answered);
            Assert.False(lambda.Succeeded);
            Assert.Equal(403, lambda.Status);
        }
    }

    [Fact]
    public void GetSignedFetchesThePathWithSignedHeadersAndNullKeysSendNothing()
    {
        using (LambdaServer server = LambdaServer.Start(0))
        {
            string host = "127.0.0.1:" + server.Port;
            // The server echoes the request path with its query and the access key it read from
            // the signed headers.
            string body = lambda.getSigned(host, "/items/7?x=1", "lambda", Region, new SOLNOTECAwsKeys { AccessKey = "AKIDGET", SecretKey = "s" });
            Assert.Equal("{\"path\":\"/items/7?x=1\",\"accessKey\":\"AKIDGET\"}", body);
            Assert.Equal(200, lambda.Status);

            // Null keys send nothing: Answered is false, Status is 0 and the connection count
            // stays at 1.
            Assert.Null(lambda.getSigned(host, "/items/7", "lambda", Region, null));
            Assert.False(lambda.Answered);
            Assert.Equal(0, lambda.Status);
            Assert.Equal(1, server.Connections);
            Assert.Equal(0, nullsWhileReset(() => lambda.getSigned(host, "/items/7", "lambda", Region, new SOLNOTECAwsKeys { AccessKey = "AKIDGET", SecretKey = "s" })));
        }
    }

    [Fact]
    public void AccessRenewsThroughTheRefreshTokenAndReusesTheToken()
    {
        tenant = Auth0TenantServer.Start(0);
        tenant.SeedRefreshToken("rt-saved");
        SOLNOTECAuth0 a = auth0();
        a.Link("user@test", "pw", "rt-saved");

        // The first access() exchanges the saved refresh token. The tenant rotates it, and onToken
        // reports the new token exactly once; that token also becomes a.token.
        string first = a.access();
        Assert.StartsWith("at-", first);
        Assert.Equal(1, tenant.Refreshes);
        Assert.Single(tokens);
        Assert.StartsWith("rt-", tokens[0]);
        Assert.NotEqual("rt-saved", tokens[0]);
        Assert.Equal(tokens[0], a.token);

        // A cached access token is returned again without a second token request.
        Assert.Equal(first, a.access());
        Assert.Equal(1, tenant.TokenRequests);

        // invalidate drops the cached access token, so the next access() refreshes again using the
        // rotated token.
        a.invalidate();
        string second = a.access();
        Assert.StartsWith("at-", second);
        Assert.NotEqual(first, second);
        Assert.Equal(2, tenant.Refreshes);
        Assert.Empty(errors);
    }

    [Fact]
    public void RejectedRefreshTokenIsDroppedButA503KeepsIt()
    {
        tenant = Auth0TenantServer.Start(0);
        SOLNOTECAuth0 a = auth0();
        // Unknown token: rejected (403), dropped, and the same call falls through to page sign-in.
        a.Link("", "", "rt-unknown");
        Assert.Equal(string.Empty, a.access());
        // There is one token request, the refresh with the unknown token; the empty user and
        // password then end in a refusal.
        Assert.Equal(1, tenant.TokenRequests);
        Assert.Contains(errors, e => e.Contains("missing credentials"));
        a.clearRefusal();
        // After the refusal is cleared, no token request goes out, which shows the rejected token
        // was dropped.
        a.access();
        Assert.Equal(1, tenant.TokenRequests);

        // 503: kept, so the next access() tries the refresh again and succeeds.
        tenant.SeedRefreshToken("rt-kept");
        // FailNext(1) makes only the next token request answer 503.
        tenant.FailNext(1);
        errors.Clear();
        a.Link("user@test", "pw", "rt-kept");
        Assert.Equal(string.Empty, a.access());
        Assert.Contains(errors, e => e.Contains("status=503"));
        Assert.StartsWith("at-", a.access());
        // Three requests in all: the rejected one, the 503 and the successful refresh. Only the
        // last one counts as a refresh.
        Assert.Equal(3, tenant.TokenRequests);
        Assert.Equal(1, tenant.Refreshes);
        Assert.DoesNotContain(trace, t => t.Contains("uiLogin user@test"));
    }

    [Fact]
    public void DPoPBoundSessionRenewsWithProofsAndTheNonceRetry()
    {
        tenant = Auth0TenantServer.Start(0);
        P256Key key = P256Key.create();
        // The refresh token is bound to the thumbprint of the key's public x and y coordinates,
        // each base64url-encoded.
        tenant.SeedRefreshToken("rt-bound", Auth0TenantServer.Thumbprint(P256Key.base64Url(key.x), P256Key.base64Url(key.y)));
        tenant.DemandNonce = true;
        SOLNOTECAuth0 a = auth0();
        a.useDPoP = true;
        // The refresh token and the private key travel as one string, joined by '|'.
        a.Link("user@test", "pw", "rt-bound|" + key.privateKey);

        Assert.StartsWith("at-", a.access());
        // Two token requests: the first is turned away for lack of a nonce, and the retry carries
        // it and refreshes.
        Assert.Equal(2, tenant.TokenRequests);
        Assert.Equal(1, tenant.Refreshes);
        // The rotated token stays paired with the key it is bound to.
        Assert.Single(tokens);
        Assert.EndsWith("|" + key.privateKey, tokens[0]);
        Assert.Empty(errors);
    }

    [Fact]
    public void MissingCredentialsAreRefusedForTheWindowUntilCleared()
    {
        // Port 9 on loopback hosts no tenant, yet the error reported is about the missing
        // credentials.
        SOLNOTECAuth0 a = auth0("http://127.0.0.1:9/");
        a.Link("", "");
        Assert.Equal(string.Empty, a.access());
        Assert.Contains("missing credentials", Assert.Single(errors));
        Assert.Equal(1, invalidLogins);
        Assert.True(a.isRefused);

        trace.Clear();
        a.access();
        // While the refusal holds, access() returns at once from the cached refusal, without
        // trying page sign-in or reporting again.
        Assert.Contains(trace, t => t.StartsWith("Auth0 SDK: refusalCached"));
        Assert.DoesNotContain(trace, t => t.StartsWith("Auth0 SDK: uiSignIn"));
        Assert.Single(errors);

        a.clearRefusal();
        Assert.False(a.isRefused);
        a.access();
        // Clearing the refusal lets the next access() fail afresh, which adds one error and one
        // invalid login.
        Assert.Equal(2, errors.Count);
        Assert.Equal(2, invalidLogins);
    }

    [Fact]
    public void UnreachableTenantBacksOffWithoutRefusing()
    {
        // Binding port 0 and stopping at once yields a loopback port with nothing listening, so
        // connects to it fail.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        SOLNOTECAuth0 a = auth0("http://127.0.0.1:" + port + "/");
        a.Link("user@test", "pw");

        Assert.Equal(string.Empty, a.access());
        Assert.Contains("login failed at authorize", Assert.Single(errors));
        // A failed connect is not a refusal: there is no invalid login and isRefused stays false.
        Assert.False(a.isRefused);
        Assert.Equal(0, invalidLogins);

        trace.Clear();
        a.access();
        Assert.Contains(trace, t => t.StartsWith("Auth0 SDK: backoffCached"));
        // During the backoff no request goes out, so no trace line starts with "HTTP ".
        Assert.DoesNotContain(trace, t => t.StartsWith("HTTP "));
        Assert.Single(errors);
    }

    [Fact]
    public void PageSignInStopsAfterTheIdentifierPageForWantOfHiddenStrings()
    {
        tenant = Auth0TenantServer.Start(0);
        tenant.SeedUser("user@test", "pw");
        SOLNOTECAuth0 a = auth0();
        a.Link("user@test", "pw");

        Assert.Equal(string.Empty, a.access());
        // The identifier form goes out with a hidden content type: the tenant answers
        // 415 on the identifier page, which the client takes for an unknown login.
        Assert.Contains(trace, t => t.Contains("/u/login/identifier") && t.EndsWith("answered 415"));
        Assert.Contains("unknown login", Assert.Single(errors));
        // An unknown login counts as invalid and sets the refusal, and no token request is ever
        // made.
        Assert.Equal(1, invalidLogins);
        Assert.True(a.isRefused);
        Assert.Equal(0, tenant.TokenRequests);
    }
}
