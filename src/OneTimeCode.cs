using System.Linq;
using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

// Picks a one-time code out of whatever text reached the phone.
//
// Only a run of digits next to a keyword ("your code is 48219") counts.
// Money (€12.50, $5,000,000), references, dates and phone numbers are
// refused even when a keyword is near by.
//
// The text is folded before matching: it is lowercased and Greek accents are
// dropped (κωδικός → κωδικοσ), so an accent can't hide the keyword.
public static partial class OneTimeCode
{
    // At most this many characters stand between a keyword and the run: "your
    // verification code is", with room to spare.
    private const int MaxGap = 30;

    // A timeout is a safe result: no code is read.
    private const int MatchTimeoutMs = 500;

    // English and Greek month names, as the folded text spells them.
    private const string Months =
        "jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|june?|july?|" +
        "aug(?:ust)?|sept?(?:ember)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?|" +
        "ιαν(?:ουαριο[υσ])?|φεβ(?:ρουαριο[υσ])?|μαρ(?:τιο[υσ])?|απρ(?:ιλιο[υσ])?|" +
        "μαι(?:ο[υσ])?|ιουν(?:ιο[υσ])?|ιουλ(?:ιο[υσ])?|αυγ(?:ουστο[υσ])?|" +
        "σεπ(?:τεμβριο[υσ])?|οκτ(?:ωβριο[υσ])?|νοε(?:μβριο[υσ])?|δεκ(?:εμβριο[υσ])?";

    // A run of digits that isn't part of a date, a price, a reference or a
    // phone number.
    [GeneratedRegex(
        @"(?<![\p{L}\p{N}*#]|[€$£¥₹©]\s*" +
        @"|[0-9][ \-./,:]" +
        @"|\b(?:(?:ending|ends)(?: in| with)?|ref|reference|order|invoice|id|no|tel|phone|call|τηλ)\.?:?[ ]" +
        @"|\b(?:eur|usd|gbp|chf|inr|rs|ευρω)\.?\s?" +
        @"|\b(?:" + Months + @")\.?,?[ ]" +
        @"|\b(?:" + Months + @")\.?[ ][0-9]{1,2}(?:st|nd|rd|th)?,[ ]" +
        @")" +
        @"(?:[0-9]{4,8}|[0-9]{2,4}[ \-][0-9]{2,4})" +
        @"(?![\p{L}\p{N}…]|[ \-./,:][0-9]|\s?(?:eur|usd|gbp|chf|inr|euro|euros|ευρω|€|\$|£))",
        RegexOptions.None, MatchTimeoutMs)]
    private static partial Regex Candidates();

    /// <summary>
    /// The lookbehinds keep "zip code", "promo code" and the Greek postal code from counting as
    /// keywords.
    /// </summary>
    [GeneratedRegex(
        @"(?<!\p{L})(?<!(?:zip|postal|post|area|country|promo|coupon|voucher|discount|tracking|error|dial) )(?<!ταχυδρομικοσ )" +
        @"(?<!ταχυδρομικου )" +
        @"(?:(?:code(?! postal)|otp|pin|verification|verify|password)s?(?!\p{L})|κωδικ\p{L}*|επαληθευσ\p{L}*)",
        RegexOptions.None, MatchTimeoutMs)]
    private static partial Regex Keywords();

    // The one-time code in a body of text, or null.
    public static string? Find(string text)
    {
        // Ambiguous results also come back as null here.
        return Search(text).Code;
    }

    public readonly record struct CodeSearch(string? Code, bool Ambiguous);

    // One pass over the folded text.
    public static CodeSearch Search(string text)
    {
        if (string.IsNullOrEmpty(text))
            return new CodeSearch(null, false);
        try
        {
            // A timeout is reported as ambiguous, unlike empty or keyword-free text.
            return SearchFolded(Fold(text));
        }
        catch (RegexMatchTimeoutException)
        {
            // Read nothing rather than guess.
            return new CodeSearch(null, true);
        }
    }

    private static CodeSearch SearchFolded(string folded)
    {
        // Matches come back in text order, so the starts are ascending, which Array.BinarySearch
        // below needs.
        var keywords = Keywords().Matches(folded)
            .Select(m => (First: m.Index, Last: m.Index + m.Length))
            .ToList();
        if (keywords.Count == 0)
            return new CodeSearch(null, false);

        var starts = keywords.Select(static k => k.First).ToArray();

        // A candidate counts only when the nearest keyword before or after it
        // stands next to it. Two different such values make the text
        // ambiguous, and no code is read.
        var values = new HashSet<string>();
        foreach (Match m in Candidates().Matches(folded))
        {
            var first = m.Index;
            var last = m.Index + m.Length;
            // The index lands on the first keyword starting at or after the candidate's end; the
            // one before it is the nearest keyword starting earlier. Only these two are checked.
            var i = Array.BinarySearch(starts, last);
            if (i < 0)
                i = ~i;
            var adjacent =
                (i < keywords.Count && Near(folded, keywords[i].First, keywords[i].Last, first, last)) ||
                (i > 0 && Near(folded, keywords[i - 1].First, keywords[i - 1].Last, first, last));
            if (!adjacent)
                continue;

            var value = new string(m.Value.Where(char.IsAsciiDigit).ToArray());
            if (value.Length >= 4)
                values.Add(value);
            // The set keeps a repeated code once, so the same code stated twice is not ambiguous.
            if (values.Count > 1)
                return new CodeSearch(null, true);
        }
        // No adjacent candidate gives null without the ambiguous flag.
        return values.Count == 1 ? new CodeSearch(values.First(), false) : new CodeSearch(null, false);
    }

    // Lowercased, with Greek accents and diaereses dropped and final sigma
    // made medial: κωδικός → κωδικοσ.
    internal static string Fold(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var ch in text)
        {
            // Lowering comes first, so capital accented letters fold too: Ό becomes ό, then ο.
            // Each character maps to exactly one, so the folded text keeps the original length.
            sb.Append(char.ToLowerInvariant(ch) switch
            {
                'ά' => 'α',
                'έ' => 'ε',
                'ή' => 'η',
                'ΐ' or 'ί' or 'ϊ' => 'ι',
                'ό' => 'ο',
                'ΰ' or 'ϋ' or 'ύ' => 'υ',
                'ώ' => 'ω',
                'ς' => 'σ',
                var c => c
            });
        }
        return sb.ToString();
    }

    // Adjacency in the folded text: at most MaxGap characters apart, with no
    // line break in between. Overlapping ranges are adjacent.
    private static bool Near(string s, int aStart, int aEnd, int bStart, int bEnd)
    {
        // Overlapping ranges give (0, 0), so the gap is zero and the loop finds no break.
        var (gapStart, gapEnd) = aEnd <= bStart ? (aEnd, bStart)
            : bEnd <= aStart ? (bEnd, aStart) : (0, 0);
        // In "your code is 48219", "code" ends at 9 and the run starts at 13, a gap of 4.
        if (gapEnd - gapStart > MaxGap)
            return false;
        for (var i = gapStart; i < gapEnd; i++)
            if (s[i] is '\n' or '\r')
                return false;
        return true;
    }
}
