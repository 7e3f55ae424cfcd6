namespace ZTerminal.Oblero;

using System;

/// <summary>
/// The latest health sample, to judge the next one against: the "is the
/// link delivering good reads" question is a comparison between two samples.
/// </summary>
public sealed class ObleroHealthMemory
{
    private ObleroHealth? last;

    public const string ProgressedText = "reading: OK grew, age fell since the previous sample";

    // The OK count of the remembered sample for a meter; null when there is none.
    public int? OkFor(int meter) => last != null && last.Meter == meter ? last.Ok : (int?)null;

    public const string NeverReadText = "never read yet - sample again after a read period";
    public const string OneSampleText = "one sample; read again to see progress";

    public bool HasSample => last != null;

    /// <summary>Remembers the sample, returns what it says over the previous one.</summary>
    public string Take(ObleroHealth sample)
    {
        if (sample == null) throw new ArgumentNullException(nameof(sample));
        // The verdict must be taken before last is replaced, or the sample would be judged against
        // itself.
        string verdict = Verdict(last, sample);
        last = sample;
        return verdict;
    }

    /// <summary>
    /// Counts the forgets, so a read that started before one can be told apart.
    /// </summary>
    public int Stamp { get; private set; }

    /// <summary>
    /// Takes a sample that left the selection at <paramref name="stamp"/>,
    /// and only that: a late read of a discarded selection would otherwise
    /// judge the new one against it. A skip judges nothing.
    /// </summary>
    public string Take(ObleroHealth sample, int stamp)
    {
        if (sample == null) throw new ArgumentNullException(nameof(sample));
        // A stale stamp gets a first-sample verdict and leaves the remembered sample untouched.
        if (stamp != Stamp) return Verdict(null, sample);
        return Take(sample);
    }

    public void Forget()
    {
        last = null;
        // Bumping Stamp makes every read still holding the old value skip, instead of being judged
        // against the next selection.
        Stamp++;
    }

    public static string Verdict(ObleroHealth? earlier, ObleroHealth later)
    {
        if (later == null) throw new ArgumentNullException(nameof(later));
        // A different meter is a new watch, not a comparison between two samples.
        if (earlier != null && earlier.Meter == later.Meter)
        {
            return ObleroHealth.Progressed(earlier, later)
                ? ProgressedText
                : $"no progress since the previous sample (OK {earlier.Ok} → {later.Ok})";
        }
        return later.HasNeverRead ? NeverReadText : OneSampleText;
    }
}
