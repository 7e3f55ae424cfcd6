using System;
using System.Globalization;

namespace ZTerminal.Lorvotro
{
    /// <summary>
    /// What the Packets tab's listen button says, and what its status line shows. The
    /// packet count restarts with each press of the button, so the line always shows
    /// where the count is being counted from. Pure values, so it is testable without the
    /// form.
    /// </summary>
    public sealed class LorvotroListenStatus
    {
        public const string StartButtonText = "Start listening";
        public const string StopButtonText = "Stop listening";

        /// <summary>
        /// Part of both prefixes IsRunningText and IsPausedText test for. "listening paused · "
        /// does not start with "listening · ", so the two lines are told apart. Changing the dot
        /// changes what both recognise.
        /// </summary>
        private static readonly string Dot = " · ";

        public bool IsOn { get; private set; }
        public int Packets { get; private set; }
        public DateTime Since { get; private set; }

        /// <summary>The text the button offers: the action it will take, not the state it holds.</summary>
        public static string ButtonText(bool on) { return on ? StopButtonText : StartButtonText; }

        public static string Running(int packets, DateTime since)
        {
            // For example "listening · 3 packet(s) since 14:05:09". Only the time of day is shown.
            return string.Format(CultureInfo.InvariantCulture, "listening" + Dot + "{0} packet(s) since {1}",
                packets, since.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        }

        public static string Paused(int packets, DateTime since)
        {
            return string.Format(CultureInfo.InvariantCulture, "listening paused" + Dot + "{0} packet(s) since {1}",
                packets, since.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// True when the text is this class's own listening line rather than anything else
        /// the form may have written. Callers test for this rather than comparing a copy
        /// of the format, which would break silently the next time the wording moved.
        /// </summary>
        public static bool IsRunningText(string status) { return status != null && status.StartsWith("listening" + Dot, StringComparison.Ordinal); }

        /// <summary>True when the text is this class's own paused line. See IsRunningText.</summary>
        public static bool IsPausedText(string status) { return status != null && status.StartsWith("listening paused" + Dot, StringComparison.Ordinal); }

        // Only this class's own lines convert to the paused form: anything else on the
        // line is something the form wrote and is left where it is.
        private string Stopped(string current) { return (IsRunningText(current) || IsPausedText(current)) ? Paused(Packets, Since) : current; }

        /// <summary>
        /// What the line becomes when listening starts. A paused line is replaced by a
        /// fresh count; any other message is kept, so a status message set before the
        /// press of the button is not lost.
        /// </summary>
        public string Start(DateTime now, string current)
        {
            IsOn = true;
            // Every start restarts the count and its starting time.
            Packets = 0;
            Since = now;
            // Only a paused line is replaced. A running line, as after a second start, is kept as
            // it reads until the next packet rewrites it.
            return IsPausedText(current) ? Running(0, now) : current;
        }

        /// <summary>What the line becomes when listening stops.</summary>
        public string Stop(string current)
        {
            // Packets and Since are kept, so the paused line shows the count so far.
            IsOn = false;
            return Stopped(current);
        }

        /// <summary>
        /// What the line becomes when a packet arrives. The count is kept whether or not
        /// listening is on, so the count is not restarted.
        /// </summary>
        public string Packet(string current, bool listening)
        {
            // Counted even when not listening, so the paused line keeps rising.
            Packets++;
            return listening ? Running(Packets, Since) : Stopped(current);
        }

        /// <summary>
        /// What the line becomes when a serial read fails. While listening the line is
        /// left as it is; otherwise listening is marked off and this class's own line
        /// shows as paused.
        /// </summary>
        public string LineFailed(string current, bool listening)
        {
            // Only the not-listening case marks listening off.
            if (!listening) { IsOn = false; return Stopped(current); }
            return current;
        }
    }
}
