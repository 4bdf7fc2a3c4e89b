// Stand-in for the identity server, used for local runs and tests: seed data, in-memory state and helpers.
// Nothing here is a real service; users, secrets and codes come from seed.json and live in memory only.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IdentityServerStandIn;

public class QA { public string question; public string answer; }
public class Agreement { public string id, name, title, body, agreementMessage; public bool agreementRequired; }
public class Image { public string id, altText; }
public class ResetPolicy { public string id, name; public List<JsonObject> methods; }
public class DuoInfo { public string answer, passcode; public List<JsonObject> devices; }

public class User
{
    public string id, dn, username, firstName, lastName, email, alternateEmail, distinguisher, upn, adUsername;
    public List<string> mobileNumbers = new(), usernames = new(), roleIds = new();
    public bool locked, disabled;
    public string password, totpSeed, qrCode, pingMe;
    public List<QA> questions = new();
    public List<string> pictographIds = new(), acceptedAgreements = new(), policyIds = new(), resetPolicyIds = new();
    public List<JsonObject> fidoDevices = new();
    public DuoInfo duo;
}

public class SeedData
{
    public string apiKey;
    public JsonObject passwordPolicy;
    public List<Agreement> agreements = new();
    public List<Image> images = new();
    public List<JsonObject> policies = new();
    public List<ResetPolicy> resetPolicies = new();
    public List<User> users = new();
}

/// <summary>One password-recovery conversation, kept by its id.</summary>
public class Conv
{
    public string Id, UserId, PolicyId;
    public List<string> Pending = new();
    public List<string> PictoExpected, Asked;
    public int PingPolls = -1;
}

public class Tx { public string UserId, Kind, Status, Claim; public int Polls; }

public static class Store
{
    public static readonly object Gate = new();
    public static SeedData Seed;
    public static string OutboxPath;
    public static readonly JsonSerializerOptions Out = new() { PropertyNamingPolicy = null, IncludeFields = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    // claim -> (user id, method type, minted at)
    public static readonly Dictionary<string, (string User, string Method, DateTime At)> Claims = new();
    public static readonly Dictionary<string, (string Code, DateTime Until)> Codes = new();     // key user|channel
    public static readonly Dictionary<string, string> Tokens = new();                          // sign-in token -> user id
    public static readonly Dictionary<string, string> RecoveryTokens = new();                  // recovery token -> user id
    public static readonly Dictionary<string, string> ResetTokens = new();                     // reset token -> user id
    public static readonly Dictionary<string, (string User, List<string> Expected)> Pictos = new();
    public static readonly Dictionary<string, Tx> Txs = new();                                 // Duo and PingMe requests
    public static readonly Dictionary<string, (string DuoUser, string Code, int Polls)> DuoEnroll = new();
    public static readonly Dictionary<string, List<string>> Asked = new();                     // user -> questions asked
    public static readonly Dictionary<string, Conv> Convs = new();
    public static readonly Dictionary<string, (string User, int Stage)> ClaimSessions = new();

    public static void Load(string path)
    {
        var opts = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };
        Seed = JsonSerializer.Deserialize<SeedData>(File.ReadAllText(path), opts);
    }

    public static string NewId(int bytes = 24) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string NewCode() => RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");

    public static User ById(string id) => id == null ? null : Seed.users.FirstOrDefault(u => u.id == id);

    /// <summary>Finds a user by user name, e-mail, UPN or listed alias; "DOMAIN\name" is reduced to name.</summary>
    public static User ByLogin(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        name = name.Trim();
        int slash = name.LastIndexOf('\\');
        if (slash >= 0) name = name[(slash + 1)..];
        bool Eq(string a) => string.Equals(a, name, StringComparison.OrdinalIgnoreCase);
        return Seed.users.FirstOrDefault(u => Eq(u.username) || Eq(u.email) || Eq(u.upn) || u.usernames.Any(Eq));
    }

    /// <summary>A user that may authenticate now (exists, not locked, not disabled).</summary>
    public static User Active(string id) { var u = ById(id); return u == null || u.locked || u.disabled ? null : u; }

    public static string Mint(User u, string method)
    {
        var c = NewId();
        Claims[c] = (u.id, method, DateTime.UtcNow);
        return c;
    }

    public static List<JsonObject> PoliciesOf(User u) =>
        Seed.policies.Where(p => u.policyIds.Contains((string)p["id"])).Select(p => (JsonObject)p.DeepClone()).ToList();

    public static JsonObject MethodOf(User u, string type) =>
        PoliciesOf(u).SelectMany(p => ((JsonArray)p["methods"]).OfType<JsonObject>())
            .FirstOrDefault(m => string.Equals((string)m["type"], type, StringComparison.OrdinalIgnoreCase));

    public static int IntOf(JsonObject m, string key, int dflt) =>
        m?[key] is JsonValue v && v.TryGetValue<int>(out var i) && i > 0 ? i : dflt;

    /// <summary>True when the method types cover every enabled method of one of the user's online policies.</summary>
    public static bool Covers(User u, ICollection<string> methods)
    {
        bool Has(string t) => methods.Any(m => string.Equals(m, t, StringComparison.OrdinalIgnoreCase));
        foreach (var p in PoliciesOf(u))
        {
            if (p["isOfflineAccessPolicy"]?.GetValue<bool>() == true || p["enabled"]?.GetValue<bool>() == false) continue;
            var need = ((JsonArray)p["methods"]).OfType<JsonObject>().Where(m => m["enabled"]?.GetValue<bool>() != false).ToList();
            if (need.Count == 0) continue;
            bool ok = need.All(m =>
            {
                var t = (string)m["type"];
                if (Has(t)) return true;
                // An agreement accepted earlier need not be accepted again unless the policy says so.
                return t == "userAgreement" && m["showUserAgreementEveryTime"]?.GetValue<bool>() != true
                    && u.acceptedAgreements.Contains((string)m["userAgreementId"]);
            });
            if (ok) return true;
        }
        return false;
    }

    public static void Outbox(string channel, User u, string destination, string code)
    {
        var line = $"{DateTime.UtcNow:o}\t{channel}\t{u.username}\t{destination}\t{code}\n";
        File.AppendAllText(OutboxPath, line);
    }

    /// <summary>Makes a new 6-digit code for user and channel, valid ten minutes, and writes it to the outbox.</summary>
    public static void SendCode(User u, string channel, string destination)
    {
        var code = NewCode();
        Codes[u.id + "|" + channel] = (code, DateTime.UtcNow.AddMinutes(10));
        Outbox(channel, u, destination, code);
    }

    /// <summary>Checks and uses up a code sent earlier.</summary>
    public static bool UseCode(User u, string channel, string code)
    {
        var key = u.id + "|" + channel;
        if (string.IsNullOrEmpty(code) || !Codes.TryGetValue(key, out var c) || c.Until < DateTime.UtcNow) return false;
        if (!FixedEq(c.Code, code.Trim())) return false;
        Codes.Remove(key);
        return true;
    }

    public static bool FixedEq(string a, string b) =>
        a != null && b != null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    // ---- TOTP (RFC 6238, HMAC-SHA1, 30 s steps, 6 digits) ----
    public static byte[] Base32(string s)
    {
        const string abc = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (char ch in s.ToUpperInvariant())
        {
            int v = abc.IndexOf(ch);
            if (v < 0) continue;
            buffer = (buffer << 5) | v; bits += 5;
            if (bits >= 8) { bytes.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        return bytes.ToArray();
    }

    public static string Totp(byte[] key, long step)
    {
        var msg = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(msg);
        var h = HMACSHA1.HashData(key, msg);
        int o = h[^1] & 0x0f;
        int bin = ((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3];
        return (bin % 1000000).ToString("D6");
    }

    public static bool CheckTotp(User u, string otp)
    {
        if (string.IsNullOrEmpty(u.totpSeed) || string.IsNullOrEmpty(otp)) return false;
        var key = Base32(u.totpSeed);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        for (long d = -1; d <= 1; d++) if (FixedEq(Totp(key, now + d), otp.Trim())) return true;
        return false;
    }

    // ---- password policy ----
    public static List<string> PolicyFailures(User u, string pw)
    {
        var p = Seed.passwordPolicy;
        var f = new List<string>();
        pw ??= "";
        int min = IntOf(p, "minLength", 8), max = IntOf(p, "maxLength", 128);
        if (pw.Length < min) f.Add($"must be at least {min} characters");
        if (pw.Length > max) f.Add($"must be at most {max} characters");
        int sets = new[] { pw.Any(char.IsLower), pw.Any(char.IsUpper), pw.Any(char.IsDigit), pw.Any(c => !char.IsLetterOrDigit(c)) }.Count(b => b);
        int need = IntOf(p, "requiredCharSets", 0);
        if (sets < need) f.Add($"must use {need} of: lower case, upper case, digits, symbols");
        foreach (var w in (p["blackListed"] as JsonArray ?? new JsonArray()).Select(n => (string)n))
            if (!string.IsNullOrEmpty(w) && pw.Contains(w, StringComparison.OrdinalIgnoreCase)) f.Add($"must not contain \"{w}\"");
        foreach (var a in new[] { u.username, u.lastName })
            if (!string.IsNullOrEmpty(a) && a.Length > 2 && pw.Contains(a, StringComparison.OrdinalIgnoreCase)) f.Add("must not contain your name");
        if (pw == u.password) f.Add("must differ from the current password");
        return f.Distinct().ToList();
    }

    // ---- pictograph challenge: each round holds one of the user's images among eight others ----
    public static (List<List<object>> Grid, List<string> Expected) Pictograph(User u, int rounds, string baseUrl)
    {
        var mine = u.pictographIds.OrderBy(_ => RandomNumberGenerator.GetInt32(1000)).Take(Math.Max(1, rounds)).ToList();
        var others = Seed.images.Where(i => !u.pictographIds.Contains(i.id)).ToList();
        var grid = new List<List<object>>();
        foreach (var id in mine)
        {
            var round = others.OrderBy(_ => RandomNumberGenerator.GetInt32(1000)).Take(8).Select(i => i.id).Append(id)
                .OrderBy(_ => RandomNumberGenerator.GetInt32(1000)).ToList();
            grid.Add(round.Select(i => (object)new { id = i, url = $"{baseUrl}/images/{i}.svg", altText = Seed.images.FirstOrDefault(x => x.id == i)?.altText ?? i }).ToList());
        }
        return (grid, mine);
    }

    public static bool SameSet(IEnumerable<string> a, IEnumerable<string> b) =>
        a != null && b != null && a.OrderBy(x => x).SequenceEqual(b.OrderBy(x => x));

    public static List<string> PickQuestions(User u, int n) =>
        u.questions.Select(q => q.question).OrderBy(_ => RandomNumberGenerator.GetInt32(1000)).Take(Math.Min(n, u.questions.Count)).ToList();

    /// <summary>Every asked question must be answered right (case and outer spaces ignored).</summary>
    public static bool CheckAnswers(User u, List<string> asked, JsonArray answers)
    {
        if (asked == null || asked.Count == 0 || answers == null) return false;
        string Norm(string s) => (s ?? "").Trim().ToLowerInvariant();
        var given = answers.OfType<JsonObject>().GroupBy(a => (string)a["question"] ?? "").ToDictionary(g => g.Key, g => Norm((string)g.First()["answer"]));
        return asked.All(q => given.TryGetValue(q, out var a) && a.Length > 0 && u.questions.Any(x => x.question == q && Norm(x.answer) == a));
    }
}
