using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace ZenreNo.Agent;

// Admits one phone to a host the operator can already reach: the agent shows a
// short-lived code, the phone claims it, and the host's certificate fingerprint
// becomes trusted for that phone. Physical access to the shown code is the proof.
public sealed class PairingCodes
{
    /// <summary>
    /// Only the attempt that Start returned can close the window; once a newer Start bumps
    /// _attempt, a late Cancel from an older attempt leaves the newer code open.
    /// </summary>
    public void Cancel(long attempt) { lock (_lock) if (attempt == _attempt) _code = null; }

    readonly Lock _lock = new();
    byte[] _code; // null = closed
    long _expiresAt, _claims, _attempt;
    int _failures;
    /// <summary>
    /// Counts successful claims only, and is read without taking the lock.
    /// </summary>
    public long Claims => Interlocked.Read(ref _claims);
    public const long LifetimeMs = 5 * 60_000;
    public const int MaxFailures = 10;

    // The single minting point, so the printed window and the stored deadline
    // cannot drift apart.
    public (string Code, long ExpiresAt, long Attempt) Start(long nowMs)
    {
        // 16 random bytes give 24 Base64 characters ending in "=="; trimmed and made URL-safe,
        // that is 22 characters that go into the link without escaping.
        byte[] raw = RandomNumberGenerator.GetBytes(16);
        string code = Convert.ToBase64String(raw).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Replaces any earlier code and resets the guess count, so only the newest code can be
        // claimed.
        lock (_lock) { _code = System.Text.Encoding.UTF8.GetBytes(code); _expiresAt = nowMs + LifetimeMs; _failures = 0; return (code, _expiresAt, ++_attempt); }
    }

    public bool Claim(string code, long nowMs)
    {
        lock (_lock)
        {
            if (_code is null || string.IsNullOrEmpty(code)) return false;
            if (nowMs > _expiresAt) { _code = null; return false; } // a stale code never opens
            // Unequal byte lengths return false at once; only the content comparison runs in fixed
            // time.
            if (!CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(code), _code))
            { if (++_failures >= MaxFailures) _code = null; return false; } // too many guesses cost the window
            _code = null; Interlocked.Increment(ref _claims); return true; // single-use
        }
    }

    // One parse for the handler and the test, so the tested path IS the served path.
    internal static async Task<string> ReadClaimCodeAsync(HttpRequest req)
    {
        string code = null;
        try { code = (await req.ReadFromJsonAsync<PairClaim>())?.Code; }
        catch (Exception e) when (e is JsonException or BadHttpRequestException or IOException or InvalidOperationException) { }
        // Empty or over-64-character input becomes null, which Claim rejects; minted codes are 22
        // characters.
        return code is { Length: > 0 and <= 64 } ? code : null;
    }

    // What the operator shows the phone: address, host key, purpose and the
    // current code in one QR, so nothing has to be typed sideways.
    public static string Link(string pc, string fingerprint, int port, IEnumerable<string> hosts, string code)
        => "https://pair.zenreno.example/pair/#v=1&pc=" + Uri.EscapeDataString(pc)
         + "&fp=" + fingerprint + "&port=" + port + "&h=" + string.Join(",", hosts.Select(Uri.EscapeDataString)) + "&c=" + code;

    // The human-checkable form of the fingerprint shown on both devices before
    // trusting: its first eight characters in two groups of four. Case folds here
    // or card and phone could render one key differently.
    public static string Check(string fingerprint)
        => fingerprint.Length >= 8 ? (fingerprint[..4] + " " + fingerprint.Substring(4, 4)).ToUpperInvariant() : fingerprint.ToUpperInvariant();
    public static string Svg(string text)
    {
        using var gen = new QRCoder.QRCodeGenerator();
        using var code = gen.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
        return new QRCoder.SvgQRCode(code).GetGraphic(8);
    }
}
