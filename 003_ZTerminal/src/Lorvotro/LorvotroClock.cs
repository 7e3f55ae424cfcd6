/*
 * Writes a UTC time to the device clock through the session, then reads the clock back. The write
 * counts only when the read-back time lies within MaxDifferenceSeconds of the sent time. Every
 * outcome is reported through the result and its message rather than thrown.
 */
using System;
using System.Globalization;

namespace ZTerminal.Lorvotro
{
    public sealed class LorvotroClockResult
    {
        public bool Ok { get; set; }
        public DateTime Sent { get; set; }
        public DateTime? Shown { get; set; }
        public string Message { get; set; }
    }

    public static class LorvotroClock
    {
        public const int MaxDifferenceSeconds = 30;

        public static LorvotroClockResult Set(LorvotroSession session, DateTime utc)
        {
            if (session == null)
                throw new ArgumentNullException("session");

            var result = new LorvotroClockResult();
            result.Sent = utc;

            var reply = session.Request(LorvotroWmBus.SetRtc(utc), 1, 14);
            // A non-null refusal ends the call here without a read-back, so Shown stays null.
            var refused = LorvotroWmBus.Refusal(reply);
            if (refused != null)
            {
                result.Ok = false;
                result.Message = "the module refused the clock: " + refused + " - the device clock was NOT changed";
                return result;
            }

            reply = session.Request(LorvotroWmBus.GetRtc(), 1, 16);
            var shown = LorvotroWmBus.ParseRtc(reply);
            if (!shown.HasValue)
            {
                result.Ok = false;
                result.Message = "the module accepted the clock but it could not be read back";
                return result;
            }

            result.Shown = shown.Value;
            // The difference is positive when the device is ahead. Example: a read-back 45 s after
            // the sent time exceeds 30, so the result fails even though the module accepted the
            // write.
            var differenceSeconds = (shown.Value - utc).TotalSeconds;

            if (Math.Abs(differenceSeconds) > MaxDifferenceSeconds)
            {
                result.Ok = false;
                result.Message = string.Format(CultureInfo.InvariantCulture,
                    "the module said OK but its clock reads {0:yyyy-MM-dd HH:mm:ss} UTC back ({1:0} s from the PC clock) - the write did not take",
                    shown.Value, differenceSeconds);
                return result;
            }

            result.Ok = true;
            result.Message = string.Format(CultureInfo.InvariantCulture,
                "Device clock set from the PC clock (UTC). Read back from the device: {0:yyyy-MM-dd HH:mm:ss} UTC ({1:0} s).",
                shown.Value, differenceSeconds);
            return result;
        }
    }
}
