namespace ZTerminal.Bootloader;

// The legacy loader's settings for a link, and what to tell the operator when the link's speed
// and framing cannot follow the loader.
public static class LegacyUploadPolicy
{
    /// <summary>The trigger frame names the loader's framing: 8N1, at the line's speed.</summary>
    public static readonly SerialFormat LoaderFormat = SerialFormat.Format8N1;

    public static LegacyUploader.Options For(ILink link, bool talsara, int quietMs)
    {
        LegacyUploader.Options o = new LegacyUploader.Options();
        o.QuietWindowMs = quietMs;
        o.LoaderFormat = LoaderFormat;
        // A gateway adds its own delay to every answer.
        if (link is TcpLink)
        {
            o.FirstAckWaitMs = 2000;
            o.RetryAckWaitMs = 3000;
            o.TriggerRepeatMs = 500;
        }
        return o;
    }

    // "" when the upload worked, nothing was sent, or the uploader could set the line itself.
    public static string FixedBaudAdvice(ILink link, bool talsara, LegacyResult result)
    {
        if (result == null || result.Succeeded || result.Outcome == LegacyOutcome.ImageRejected || !(link is TcpLink))
            return "";
        return " The " + (talsara ? "TALSARA" : "OBLERO") + " loader talks " + LoaderFormat + " at the device's speed: set the gateway's serial side to that.";
    }
}
