using System.Security.Cryptography;

namespace Tormero.Core.Licensing;

/// <summary>
/// A customer's PURCHASE KEY. Shape SPCT-XXXX-XXXX-XXXX.
/// </summary>
/// <remarks>
/// <para>The alphabet is 30 characters and leaves out characters that are easily confused
/// (0/O, 1/I/L) as well as U.</para>
///
/// <para>The last character is a CHECK symbol over the first eleven, so a mistyped key can be
/// recognised without asking anyone.</para>
/// </remarks>
public static class PurchaseKey
{
    public const string Prefix = "SPCT";
    private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTVWXYZ";   // 30: no 0 O 1 I L U
    private const int N = 30;

    /// <summary>A fresh, randomly generated key with its check symbol.</summary>
    public static string New()
    {
        var body = new char[11];
        // GetInt32(30) picks each character uniformly, so the 11 random symbols give 30^11
        // possible bodies.
        for (int i = 0; i < body.Length; i++) body[i] = Alphabet[RandomNumberGenerator.GetInt32(N)];
        var s = new string(body);
        return Format(s + CheckSymbol(s));
    }

    /// <summary>The key in its canonical SPCT-XXXX-XXXX-XXXX form; null with a reason in <paramref name="error"/> when it is not valid.</summary>
    public static string Normalize(string? input, out string error)
    {
        error = "";
        // Case, spaces and dashes are ignored, so "spct 2345-..." normalises the same as the
        // canonical form.
        string s = string.Concat((input ?? "").ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-'));
        // The prefix is optional. Without it, exactly 12 symbols must remain: 11 body characters
        // plus 1 check character.
        if (s.StartsWith(Prefix, StringComparison.Ordinal)) s = s[Prefix.Length..];
        if (s.Length != 12) { error = "a licence key looks like SPCT-XXXX-XXXX-XXXX"; return null!; }
        foreach (char c in s)
        {
            if (Alphabet.IndexOf(c) >= 0) continue;
            // Excluded look-alikes get their own message so the user knows which character to
            // recheck.
            error = c is '0' or '1' or 'I' or 'L' or 'O' or 'U'
                ? $"licence keys never contain '{c}' - check that character"
                : $"'{c}' is not a character licence keys use - check for a typo";
            return null!;
        }
        // The last symbol must match the check symbol computed over the first 11; a single
        // mistyped character changes it.
        if (CheckSymbol(s[..11]) != s[11])
            { error = "the key has a typo - check it against the e-mail"; return null!; }
        return Format(s);
    }

    private static string Format(string twelve) =>
        $"{Prefix}-{twelve[..4]}-{twelve[4..8]}-{twelve[8..]}";

    // Check symbol over the 11-character body, weighting alternating 2,1 from the right,
    // into ONE symbol of the same alphabet.
    private static char CheckSymbol(string body)
    {
        int w = 2, s = 0;
        for (int j = body.Length - 1; j >= 0; j--)
        {
            // This is Luhn adapted to base 30. Each value is doubled at alternating positions, and
            // the doubled value's base-30 digits are summed. For example, 2×25=50 gives 50/30 +
            // 50%30 = 1+20 = 21.
            int t = w * Alphabet.IndexOf(body[j]);
            w = (w == 2) ? 1 : 2;
            s += t / N + t % N;
        }
        // This picks the symbol that brings the total to a multiple of 30. The outer % keeps a sum
        // of 0 mapping to index 0 ('2') instead of 30.
        return Alphabet[(N - (s % N)) % N];
    }
}
