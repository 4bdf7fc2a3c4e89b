// Stand-in for the identity server, used for local runs and tests: the REST endpoints the clients call.
// Start: dotnet bin/Debug/net10.0/IdentityServer.dll --urls http://127.0.0.1:5080 (that address is the default).
// Seed: seed.json beside the program (or IDS_SEED). Codes "sent" by SMS/e-mail go to IDS_OUTBOX (default ./outbox.txt).
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using IdentityServerStandIn;
using static IdentityServerStandIn.Store;

// Serves the authentication REST routes as a minimal ASP.NET Core app, keeping all users, codes,
// claims, transactions and conversations in the static Store, which is loaded from the seed file
// before any route runs. Middleware rejects every request whose Authorization header is not
// "Bearer " plus the seed's API key, except the /tokenLogin and /images pages. The Post and Get
// helpers map each handler so it runs while holding the Gate lock, which puts all shared state
// behind one lock; Post also parses the body into a case-insensitive JsonObject, and unreadable
// JSON becomes an empty object. Method routes return success plus a claim only when ?claim=true,
// and the exchange routes accept claims only if each belongs to the target, is no more than 15
// minutes old, and Covers accepts the set. The recovery conversation works through the chosen
// reset policy's pending methods one by one, then issues a recovery token that passwordReset/init
// takes once in exchange for a reset token.
var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

Load(Environment.GetEnvironmentVariable("IDS_SEED") ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
OutboxPath = Path.GetFullPath(Environment.GetEnvironmentVariable("IDS_OUTBOX") ?? "outbox.txt");

// Every call needs the API key, except the pages a browser opens (token login, pictures).
app.Use(async (c, next) =>
{
    var path = c.Request.Path;
    if (!path.StartsWithSegments("/tokenLogin") && !path.StartsWithSegments("/images")
        && !FixedEq(c.Request.Headers.Authorization.ToString(), "Bearer " + Seed.apiKey))
    {
        c.Response.StatusCode = 401;
        await c.Response.WriteAsJsonAsync(new { message = "The provided authentication token is invalid" });
        return;
    }
    await next();
});

const string A = "/api/rest/authn/v1";

// ---- users and exchange ----
Post(A + "/username", (b, c) =>
{
    var u = ByLogin(S(b, "username"));
    if (u == null) return Err(401, "Unrecognized username");
    var claim = Q(c, "claim") && !u.locked && !u.disabled ? Mint(u, "username") : "";
    var pols = Q(c, "authenticationPolicies") ? PoliciesOf(u) : new List<JsonObject>();
    return J(new { user = UserJson(u), claim, authenticationPolicies = pols, u.roleIds, u.upn, u.adUsername, u.usernames, status = new { u.locked, u.disabled } });
});
Post(A + "/exchange/password", (b, c) => Exchange(b, true));
Post(A + "/exchange/token", (b, c) => Exchange(b, false));
Get("/tokenLogin", c =>
{
    if (!Tokens.TryGetValue(c.Request.Query["token"].ToString(), out var uid) || ById(uid) is not User u)
        return Results.Text("<html><body><p>Invalid or expired token.</p></body></html>", "text/html", statusCode: 401);
    var name = WebUtility.HtmlEncode($"{u.firstName} {u.lastName} ({u.username})");
    return Results.Text($"<html><head><title>Signed in</title></head><body><h1>Welcome</h1><p>Signed in as {name}.</p></body></html>", "text/html");
});

// ---- methods ----
Post(A + "/password", (b, c) => Method(b, c, "password", u => FixedEq(u.password, S(b, "password"))));
Post(A + "/otp", (b, c) => Method(b, c, "totp", u => CheckTotp(u, S(b, "otp"))));
Post(A + "/sms/init", (b, c) => Method(b, c, null, u => Send(u, "sms")));
Post(A + "/sms", (b, c) => Method(b, c, "sms", u => UseCode(u, "sms", S(b, "otp"))));
Post(A + "/email/init", (b, c) => Method(b, c, null, u => Send(u, "email")));
Post(A + "/email/verify", (b, c) => Method(b, c, "email", u => UseCode(u, "email", S(b, "otp"))));

Post(A + "/portalchallenge/init", (b, c) =>
{
    if (Active(S(b, "target")) is not User u) return Err(404, "Unrecognized user");
    Asked[u.id] = PickQuestions(u, IntOf(MethodOf(u, "portalChallenge"), "numToChallenge", 2));
    return J(new { questions = Asked[u.id] });
});
Post(A + "/portalchallenge", (b, c) => Method(b, c, "portalChallenge", u =>
    CheckAnswers(u, Asked.GetValueOrDefault(u.id), b["challenges"] as JsonArray) && Asked.Remove(u.id)));

Get(A + "/pictograph/challenge/{userId}/policy/{policyId}", c =>
{
    if (Active(R(c, "userId")) is not User u) return Err(404, "Unrecognized user");
    var pol = PoliciesOf(u).FirstOrDefault(p => (string)p["id"] == R(c, "policyId"));
    var m = (pol?["methods"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => (string)x["type"] == "pictograph");
    if (m == null || u.pictographIds.Count == 0) return Err(404, "No pictograph method in this policy");
    var (grid, expected) = Pictograph(u, IntOf(m, "numToChallenge", 3), BaseUrl(c));
    var cookie = NewId();
    Pictos[cookie] = (u.id, expected);
    return J(new { cookie, challenge = grid });
});
Post(A + "/pictograph", (b, c) => Method(b, c, "pictograph", u =>
    Pictos.Remove(S(b, "cookie") ?? "", out var p) && p.User == u.id && SameSet(Strs(b["choices"]), p.Expected)));

Get(A + "/fido/challenge/{userId}/policy/{policyId}", c =>
{
    if (ById(R(c, "userId")) is not User u) return Err(404, "Unrecognized user");
    if (u.fidoDevices.Count == 0) return Err(403, "The authenticating user has no registered device");
    var options = new
    {
        publicKeyCredentialRequestOptions = new
        {
            challenge = NewId(32), timeout = 60000, rpId = c.Request.Host.Host, userVerification = "preferred",
            allowCredentials = u.fidoDevices.Select(d => new { type = "public-key", id = (string)d["credentialId"], transports = d["transports"] })
        }
    };
    return J(new { responseJSON = JsonSerializer.Serialize(options, Out) });
});

Post(A + "/qr", (b, c) =>
{
    var data = S(b, "data");
    var u = Seed.users.FirstOrDefault(x => !string.IsNullOrEmpty(x.qrCode) && FixedEq(x.qrCode, data));
    if (u == null || u.locked || u.disabled) return Err(400, "Unrecognized QR code");
    return J(new { user = UserJson(u), claim = Q(c, "claim") ? Mint(u, "qrcode") : null });
});

Get(A + "/userAgreement/{agreementId}/{userId}", c =>
{
    var a = Seed.agreements.FirstOrDefault(x => x.id == R(c, "agreementId"));
    if (a == null || ById(R(c, "userId")) is not User u) return Err(404, "Unknown agreement or user");
    return J(new { a.id, a.name, a.title, a.body, a.agreementMessage, a.agreementRequired, read = u.acceptedAgreements.Contains(a.id) });
});
Post(A + "/userAgreement", (b, c) => Method(b, c, "userAgreement", u =>
{
    var a = Seed.agreements.FirstOrDefault(x => x.id == S(b, "userAgreementId"));
    if (a == null || !B(b, "accepted")) return false;
    if (!u.acceptedAgreements.Contains(a.id)) u.acceptedAgreements.Add(a.id);
    return true;
}));

// ---- Duo (the phone answers from the seed: allow or deny) ----
Post(A + "/duo/init", (b, c) =>
{
    if (Active(S(b, "target")) is not User u) return Err(404, "Unrecognized user");
    var devices = u.duo?.devices ?? new List<JsonObject>();
    return J(new { Result = devices.Count > 0 ? "auth" : "enroll", Devices = devices });
});
Post(A + "/duo", (b, c) =>
{
    if (Active(S(b, "target")) is not User u || u.duo == null) return Err(404, "Unrecognized user");
    var dev = u.duo.devices.FirstOrDefault(d => S(b, "device") == null || (string)d["Device"] == S(b, "device"));
    if (dev == null) return Err(400, "Unknown device");
    var tx = new Tx { UserId = u.id, Kind = "duo" };
    switch (S(b, "factor"))
    {
        case "push": tx.Status = "pushed"; Outbox("duo-push", u, (string)dev["Device"], "push"); break;
        case "passcode":
            var code = S(b, "passcode");
            tx.Status = FixedEq(u.duo.passcode, code) || UseCode(u, "duo-sms", code) ? "allow" : "deny"; break;
        case "sms": tx.Status = "sms-sent"; SendCode(u, "duo-sms", (string)dev["Number"]); break;
        default: return Err(400, "Unknown factor");
    }
    var id = NewId();
    Txs[id] = tx;
    return J(new { transactionId = id });
});
Get(A + "/duo/{tx}/{userId}", c =>
{
    if (!Txs.TryGetValue(R(c, "tx"), out var t) || t.Kind != "duo" || t.UserId != R(c, "userId")) return Err(404, "Unknown transaction");
    var u = ById(t.UserId);
    if (t.Status == "pushed" && ++t.Polls > 1) t.Status = u.duo?.answer == "allow" ? "allow" : "deny";
    var claim = t.Status == "allow" && Q(c, "claim") ? t.Claim ??= Mint(u, "duo") : null;
    return J(new { status = t.Status, claim });
});
Post(A + "/duo/enroll", (b, c) =>
{
    if (Active(S(b, "target")) is not User u) return Err(404, "Unrecognized user");
    var e = (DuoUser: "DU" + NewId(6), Code: NewId(12), Polls: 0);
    DuoEnroll[u.id] = e;
    Outbox("duo-enroll", u, e.DuoUser, e.Code);
    return J(new { result = "enroll", duoUserId = e.DuoUser, activationCode = e.Code, activationUrl = $"{BaseUrl(c)}/duo/activate/{e.Code}", activationBarcode = $"duo://{e.Code}" });
});
Post(A + "/duo/enrollstatus", (b, c) =>
{
    if (Active(S(b, "target")) is not User u || !DuoEnroll.TryGetValue(u.id, out var e)
        || e.DuoUser != S(b, "duoUserId") || !FixedEq(e.Code, S(b, "activationCode"))) return J(new { status = "invalid" });
    if (e.Polls == 0) { DuoEnroll[u.id] = e with { Polls = 1 }; return J(new { status = "waiting" }); }
    DuoEnroll.Remove(u.id);
    u.duo ??= new DuoInfo { answer = "allow", passcode = NewCode(), devices = new() };
    u.duo.devices.Add(new JsonObject { ["Device"] = e.DuoUser, ["Number"] = u.mobileNumbers.FirstOrDefault() ?? "", ["Name"] = "Enrolled phone", ["Type"] = "phone", ["DisplayName"] = "", ["Capabilities"] = new JsonArray("push", "sms") });
    return J(new { status = "success" });
});

// ---- PingMe (the phone answers from the seed: approve or deny) ----
Post(A + "/pingme", (b, c) =>
{
    if (Active(S(b, "target")) is not User u) return Err(404, "Unrecognized user");
    var id = NewId();
    Txs[id] = new Tx { UserId = u.id, Kind = "pingme", Status = "PENDING" };
    Outbox("pingme", u, u.mobileNumbers.FirstOrDefault() ?? "", "request " + (S(b, "loginTo") ?? ""));
    return J(new { requestId = id });
});
Get(A + "/pingme/{requestId}/{userId}", c =>
{
    var rid = R(c, "requestId");
    if (!Txs.TryGetValue(rid, out var t) || t.Kind != "pingme" || t.UserId != R(c, "userId")) return Err(404, "Unknown request");
    var u = ById(t.UserId);
    if (t.Status == "PENDING" && ++t.Polls > 1) t.Status = u.pingMe == "approve" ? "APPROVED" : "DENIED";
    if (!Q(c, "claim")) return J(new { requestId = rid, status = t.Status });
    if (t.Status != "APPROVED") return Err(403, "Request not approved");
    return J(new { requestId = rid, status = t.Status, claim = t.Claim ??= Mint(u, "pingMe") });
});

// ---- password recovery conversation ----
var tokenWord = new Dictionary<string, string> { ["sms"] = "recoveryTokenAuthn", ["email"] = "recoveryToken", ["totp"] = "recovery",
    ["pictograph"] = "authySoftIdPush", ["pingMe"] = "recoveryTokenAuthn", ["portalChallenge"] = "recovery_token", ["duo"] = "recoveryToken", ["userAgreement"] = "resetPassword" };
var agreeWord = new Dictionary<string, string> { ["sms"] = "forgotPolicyAgreement", ["email"] = "forgotpolicyagreement", ["totp"] = "policyagreement",
    ["pictograph"] = "policyagreement", ["pingMe"] = "agreementPolicy", ["portalChallenge"] = "policy_agreement", ["duo"] = "useragreement" };

Get("/api/rest/authn", c =>
{
    var conv = new Conv { Id = NewId() };
    Convs[conv.Id] = conv;
    return J(new { type = "username", id = conv.Id, allowQRCodeScan = false, allowKerberos = false, forgotPasswordCaptchaEnabled = false,
        forgotUsernameCaptchaEnabled = false, claimAccountCaptchaEnabled = false, claimAccountLink = new { href = BaseUrl(c) + "/claim", displayName = "Claim your account" },
        helpLinks = new object[0], iframeEnabled = false, enableDefaultPasswordHelp = true, enableForgotUsernameHelp = true });
});
Post("/api/rest/authn", (b, c) =>
{
    var id = S(b, "id") ?? "";
    var type = (S(b, "type") ?? "").ToLowerInvariant();
    Convs.TryGetValue(id, out var conv);
    if (conv == null && type == "useragreement") // the agreement step may send the agreement id instead
        conv = Convs.Values.LastOrDefault(x => x.Pending.FirstOrDefault() == "userAgreement" && AgreementFor(x)?.id == id);
    if (conv == null) return J(new { type = "fail", id, error = new { type = "fail", message = "Unknown or expired conversation" } }, 404);

    if (type == "username" || conv.UserId == null)
    {
        var who = ByLogin(S(b, "username"));
        if (who == null || who.disabled) return J(new { type = "fail", id, error = new { type = "fail", message = "Unrecognized username" } }, 400);
        conv.UserId = who.id; conv.PolicyId = null; conv.Pending.Clear();
        var rps = Seed.resetPolicies.Where(r => who.resetPolicyIds.Contains(r.id))
            .Select(r => new { r.id, r.name, methods = r.methods.Select(m => new { type = (string)m["type"] }) }).ToList();
        return J(new { type = "mfa_policy", id, resetPasswordPolicies = rps, enableDefaultPasswordHelp = true, iframeEnabled = false });
    }
    var u = ById(conv.UserId);
    if (type == "policychoice")
    {
        var rp = Seed.resetPolicies.FirstOrDefault(r => r.id == S(b, "policyId") && u.resetPolicyIds.Contains(r.id));
        if (rp == null) return Fail(conv, "Unknown reset policy");
        conv.PolicyId = rp.id;
        conv.Pending = rp.methods.Select(m => (string)m["type"]).ToList();
        return Next(conv, u, "policyChoice", c);
    }
    var step = b["step"] as JsonObject;
    string method = type switch
    {
        "sms" => "sms", "email" => "email", "totp" or "otp" => "totp", "pictograph" => "pictograph", "pingme" => "pingMe",
        "duo" => "duo", "useragreement" => "userAgreement", _ => step?["questionsAndAnswers"] != null ? "portalChallenge" : null
    };
    if (method == null || !conv.Pending.Contains(method)) return Fail(conv, "This step is not expected now");
    if (method == "sms" && B(b, "forceNewAuthz") || method == "email" && B(b, "resendEmail"))
    {
        Send(u, method);
        return J(new { type = method, id = conv.Id, step = new { type = "challenge" } });
    }
    if (method == "pingMe")
    {
        var st = (S(step, "type") ?? "").ToLowerInvariant();
        if (st == "chooseidentity")
        {
            var ident = S(step?["identity"] as JsonObject, "username");
            if (ident != u.id && !string.Equals(ident, u.username, StringComparison.OrdinalIgnoreCase)) return Fail(conv, "Unknown identity", "failed");
            conv.PingPolls = 0;
            Outbox("pingme", u, u.mobileNumbers.FirstOrDefault() ?? "", "password recovery request");
            return J(new { type = "pingMe", id = conv.Id, step = new { type = "authenticating" } });
        }
        if (st != "pollauthentication" || conv.PingPolls < 0) return Fail(conv, "No request pending", "failed");
        if (conv.PingPolls++ == 0) return J(new { type = "pingMe", id = conv.Id, step = new { type = "authenticating" } });
        conv.PingPolls = -1;
        if (u.pingMe != "approve") return Fail(conv, "Request denied", "failed");
    }
    else
    {
        bool ok = method switch
        {
            "sms" => UseCode(u, "sms", S(b, "otpCode")),
            "email" => UseCode(u, "email", S(b, "emailAuthCode")),
            "totp" => CheckTotp(u, S(b, "otpCode")),
            "pictograph" => SameSet(Strs(step?["imageIds"]), conv.PictoExpected),
            "portalChallenge" => CheckAnswers(u, conv.Asked, step?["questionsAndAnswers"] as JsonArray),
            "duo" => Txs.TryGetValue(S(b, "transactionId") ?? "", out var t) && t.Kind == "duo" && t.UserId == u.id && t.Status == "allow",
            "userAgreement" => B(b, "accepted"),
            _ => false
        };
        if (!ok) return Fail(conv, "Verification failed");
        if (method == "userAgreement" && AgreementFor(conv) is Agreement ag && !u.acceptedAgreements.Contains(ag.id)) u.acceptedAgreements.Add(ag.id);
    }
    conv.Pending.Remove(method);
    return Next(conv, u, method, c);
});

// ---- password reset (after recovery, or with the current password) ----
Post("/api/rest/passwordReset/init", (b, c) =>
{
    var u = ById(S(b, "userId"));
    var rt = S(b, "recoveryToken");
    bool ok = u != null && !u.disabled && (!string.IsNullOrEmpty(rt)
        ? RecoveryTokens.TryGetValue(rt, out var owner) && owner == u.id && RecoveryTokens.Remove(rt)
        : FixedEq(u.password, S(b, "currentPassword")));
    if (!ok) return Err(401, "Invalid recovery token or password");
    var token = NewId();
    ResetTokens[token] = u.id;
    return J(new { token, passwordPolicy = Seed.passwordPolicy });
});
Post("/api/rest/passwordReset/test", (b, c) => NewPassword(b, false));
Post("/api/rest/passwordReset/updatePassword", (b, c) => NewPassword(b, true));

// ---- forgot user name ----
Get("/api/rest/forgotUsername", c => J(new { type = "forgotUsername", enabled = true, emailEnabled = true, smsEnabled = true, captchaEnabled = false }));
Post("/api/rest/v2/forgotUsername", (b, c) =>
{
    string email = S(b, "email"), sms = S(b, "sms");
    string Digits(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());
    var found = Seed.users.Where(u => !u.disabled && (!string.IsNullOrWhiteSpace(email)
            ? string.Equals(u.email, email.Trim(), StringComparison.OrdinalIgnoreCase) || string.Equals(u.alternateEmail, email.Trim(), StringComparison.OrdinalIgnoreCase)
            : Digits(sms).Length > 0 && u.mobileNumbers.Any(m => Digits(m) == Digits(sms)))).ToList();
    foreach (var u in found) Outbox(email != null ? "email-username" : "sms-username", u, email ?? sms, u.username);
    return J(new { result = found.Count > 0 }, email == null && sms == null ? 400 : 200);
});

// ---- claim account: who are you, new password, challenge answers ----
Get("/api/rest/profiles/claim/setup", c =>
{
    var id = NewId();
    ClaimSessions[id] = (null, 0);
    return J(new { id, type = "claim", captchaEnabled = false, attributes = new[] { new { id = "username", label = "User name" }, new { id = "email", label = "E-mail address" } } });
});
Post("/api/rest/profiles/claim/step1", (b, c) =>
{
    var id = S(b, "id") ?? "";
    if (!ClaimSessions.TryGetValue(id, out var s) || s.Stage != 0) return Err(404, "Unknown claim session");
    var attrs = b["attributes"] as JsonObject ?? b;
    var u = ByLogin(S(attrs, "username"));
    var email = S(attrs, "email")?.Trim();
    if (u == null || u.disabled || string.IsNullOrEmpty(email)
        || !string.Equals(u.email, email, StringComparison.OrdinalIgnoreCase) && !string.Equals(u.alternateEmail, email, StringComparison.OrdinalIgnoreCase))
        return Err(400, "The details do not match an account");
    ClaimSessions[id] = (u.id, 1);
    return J(new { id, type = "password", userId = u.id, passwordPolicy = Seed.passwordPolicy });
});
Post("/api/rest/profiles/claim/step2", (b, c) =>
{
    var id = S(b, "id") ?? "";
    if (!ClaimSessions.TryGetValue(id, out var s) || s.Stage != 1) return Err(404, "Unknown claim session");
    var u = ById(s.User);
    var pw = S(b, "password") ?? S(b, "newPassword");
    var f = PolicyFailures(u, pw);
    if (f.Count > 0) return J(new { id, message = "Password " + string.Join("; ", f), details = f }, 400);
    u.password = pw;
    ClaimSessions[id] = (u.id, 2);
    var suggested = Seed.users.SelectMany(x => x.questions).Select(q => q.question).Distinct().ToList();
    return J(new { id, type = "challenges", challengeSetup = new { userQuestions = suggested, helpdeskQuestions = (object)null, minimumAnswers = 2 } });
});
Post("/api/rest/profiles/claim/step3", (b, c) =>
{
    var id = S(b, "id") ?? "";
    if (!ClaimSessions.TryGetValue(id, out var s) || s.Stage != 2) return Err(404, "Unknown claim session");
    var answers = b.Select(kv => kv.Value).OfType<JsonArray>().SelectMany(a => a.OfType<JsonObject>())
        .Select(o => new QA { question = S(o, "question"), answer = S(o, "answer") })
        .Where(q => !string.IsNullOrWhiteSpace(q.question) && !string.IsNullOrWhiteSpace(q.answer)).GroupBy(q => q.question).Select(g => g.First()).ToList();
    if (answers.Count < 2) return Err(400, "Answer at least two questions");
    ById(s.User).questions = answers;
    ClaimSessions.Remove(id);
    return Results.NoContent();
});

// ---- pictures for the pictograph grid (plain SVG tiles) ----
Get("/images/{name}", c =>
{
    var img = Seed.images.FirstOrDefault(i => i.id == Path.GetFileNameWithoutExtension(R(c, "name")));
    if (img == null) return Results.NotFound();
    var t = WebUtility.HtmlEncode(img.altText);
    return Results.Text($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"96\" height=\"96\"><rect width=\"96\" height=\"96\" fill=\"#dde\"/><text x=\"48\" y=\"54\" font-size=\"14\" text-anchor=\"middle\">{t}</text></svg>", "image/svg+xml");
});

app.Run();

// ---------------------------------------------------------------- helpers
void Post(string path, Func<JsonObject, HttpContext, IResult> f) =>
    app.MapPost(path, async (HttpContext c) => { var b = await Body(c.Request); lock (Gate) return f(b, c); });
void Get(string path, Func<HttpContext, IResult> f) => app.MapGet(path, (HttpContext c) => { lock (Gate) return f(c); });

static IResult J(object o, int status = 200) => Results.Json(o, Out, statusCode: status);
static IResult Err(int status, string message) => J(new { message }, status);
static bool Q(HttpContext c, string key) => c.Request.Query[key].Any(v => v == "true");
static string R(HttpContext c, string key) => c.Request.RouteValues[key] as string;
static string BaseUrl(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";
static string S(JsonObject o, string key) => o?[key] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : null;
static bool B(JsonObject o, string key) => o?[key] is JsonValue v && (v.TryGetValue<bool>(out var x) ? x : S(o, key) == "true");
static List<string> Strs(JsonNode n) => (n as JsonArray)?.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).ToList();

static async Task<JsonObject> Body(HttpRequest r)
{
    try { return await JsonNode.ParseAsync(r.Body, new JsonNodeOptions { PropertyNameCaseInsensitive = true }) as JsonObject ?? new JsonObject(); }
    catch (JsonException) { return new JsonObject(); }
}

static object UserJson(User u) => new { u.id, u.dn, u.username, u.firstName, u.lastName, u.email, u.distinguisher, u.mobileNumbers, u.alternateEmail };

/// <summary>Runs a method check for body.target; mints a claim of the method type on success when ?claim=true.</summary>
static IResult Method(JsonObject b, HttpContext c, string method, Func<User, bool> check)
{
    var u = ById(S(b, "target"));
    if (u == null) return Err(404, "Unrecognized user");
    bool ok = !u.locked && !u.disabled && check(u);
    return J(new { success = ok, claim = ok && method != null && Q(c, "claim") ? Mint(u, method) : null });
}

static bool Send(User u, string channel)
{
    var to = channel == "sms" ? u.mobileNumbers.FirstOrDefault() : u.email;
    if (string.IsNullOrEmpty(to)) return false;
    SendCode(u, channel, to);
    return true;
}

static IResult Exchange(JsonObject b, bool withPassword)
{
    if (Active(S(b, "target")) is not User u) return Err(403, "Invalid user");
    var methods = new List<string>();
    foreach (var cl in Strs(b["claims"]) ?? new List<string>())
    {
        if (cl == null || !Claims.TryGetValue(cl, out var e) || e.User != u.id || e.At < DateTime.UtcNow.AddMinutes(-15))
            return Err(403, "Invalid claim");
        methods.Add(e.Method);
    }
    if (!Covers(u, methods)) return Err(403, "The claims do not satisfy an authentication policy");
    var token = NewId();
    Tokens[token] = u.id;
    return J(new { user = UserJson(u), password = withPassword ? u.password : null, token });
}

static IResult NewPassword(JsonObject b, bool update)
{
    var token = S(b, "token") ?? "";
    if (!ResetTokens.TryGetValue(token, out var uid)) return J(new { result = false, details = "Invalid or expired token" }, 401);
    var u = ById(uid);
    var pw = S(b, "newPassword");
    var f = PolicyFailures(u, pw);
    if (f.Count > 0) return J(new { result = false, details = "Password " + string.Join("; ", f) }, 400);
    if (update) { u.password = pw; u.locked = false; ResetTokens.Remove(token); }
    return J(new { result = true, details = update ? "Password changed" : "Password meets the policy" });
}

static Agreement AgreementFor(Conv conv)
{
    var m = Seed.resetPolicies.FirstOrDefault(r => r.id == conv.PolicyId)?.methods.FirstOrDefault(x => (string)x["type"] == "userAgreement");
    var id = m == null ? null : (string)m["userAgreementId"];
    return Seed.agreements.FirstOrDefault(a => a.id == id) ?? Seed.agreements.FirstOrDefault();
}

static IResult Fail(Conv conv, string message, string word = "error") =>
    J(new { type = word, id = conv.Id, error = new { type = "error", message } });

/// <summary>After a passed step: the next method's challenge, the agreement, or the recovery token.</summary>
IResult Next(Conv conv, User u, string last, HttpContext c)
{
    var next = conv.Pending.FirstOrDefault();
    if (next == null)
    {
        var rt = NewId();
        RecoveryTokens[rt] = u.id;
        Convs.Remove(conv.Id);
        return J(new { type = tokenWord.GetValueOrDefault(last, "recoveryToken"), id = conv.Id, userId = u.id, recoveryToken = rt });
    }
    if (next == "userAgreement")
    {
        var a = AgreementFor(conv);
        return J(new { type = agreeWord.GetValueOrDefault(last, "userAgreement"), id = conv.Id, a.name, a.title, a.body, a.agreementMessage, a.agreementRequired });
    }
    object step = new { type = "challenge" };
    if (next == "sms" || next == "email") Send(u, next);
    if (next == "pictograph")
    {
        var (grid, expected) = Pictograph(u, IntOf(MethodOf(u, "pictograph"), "numToChallenge", 3), BaseUrl(c));
        conv.PictoExpected = expected;
        step = new { type = "challenge", challenges = grid };
    }
    if (next == "portalChallenge")
    {
        conv.Asked = PickQuestions(u, IntOf(MethodOf(u, "portalChallenge"), "numToChallenge", 2));
        step = new { type = "challenge", challengeQuestions = conv.Asked };
    }
    return J(new { type = next, id = conv.Id, step });
}
