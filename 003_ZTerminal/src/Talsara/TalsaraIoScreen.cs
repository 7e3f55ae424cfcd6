using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZTerminal.Talsara
{
    /// <summary>What the digital and analog input/output screens need, without
    /// a GUI system: the refresh interval, labels, safe-value and power-up
    /// choice lists and the raw values they write.</summary>
    public static class TalsaraIoScreen
    {
        /// <summary>Refresh interval of the input/output screens, two seconds.</summary>
        public static readonly TimeSpan AutoRefreshInterval = TimeSpan.FromSeconds(2);

        /// <summary>Shown under a channel that is not checked.</summary>
        public const string NotChecked = "not checked";

        /// <summary>The address as two hexadecimal digits.</summary>
        public static string AddressTip(int address)
        {
            return "Address 0x" + address.ToString("X2", CultureInfo.InvariantCulture);
        }

        /// <summary>Row label of an input channel, one-based.</summary>
        public static string ChannelName(int number) { return "Channel " + number.ToString(CultureInfo.InvariantCulture); }
        /// <summary>Label of an output, one-based.</summary>
        public static string OutputName(int number) { return "Output " + number.ToString(CultureInfo.InvariantCulture); }

        /// <summary>The per-channel check text; a channel whose mode is not 1
        /// is not checked.</summary>
        public static string CheckStatusText(int mode, int code)
        {
            // Only mode 1 is checked. Any other mode shows NotChecked whatever the code is.
            return mode != 1 ? NotChecked : TalsaraAnalogChecks.StatusText(code);
        }

        /// <summary>Info for an unchecked channel, good for code 0, bad for
        /// code 1, a warning otherwise.</summary>
        public static CounterSeverity CheckSeverity(int mode, int code)
        {
            // The mode test comes first, so a leftover code on an unchecked channel stays Info.
            if (mode != 1) return CounterSeverity.Info;
            if (code == 0) return CounterSeverity.Good;
            if (code == 1) return CounterSeverity.Bad;
            return CounterSeverity.Warn;
        }

        private static readonly IList<string> SafeDigital = Array.AsReadOnly(new string[]
            { "Keep last", "Off", "On" });
        private static readonly IList<string> SafeAnalog = Array.AsReadOnly(new string[]
            { "Keep last", "Set value" });

        /// <summary>The safe-value choice lists; every variant but digital and analog output gets an empty list.</summary>
        public static IList<string> SafeChoices(TalsaraVariant variant)
        {
            if (variant == TalsaraVariant.DigitalOut) return SafeDigital;
            if (variant == TalsaraVariant.AnalogOut) return SafeAnalog;
            return Empty;
        }

        /// <summary>The choice a raw safe value selects: 65535 is "keep last", a digital 0 or 1 is Off or On, any analog value is "set value"; -1 for anything else.</summary>
        public static int SafeChoiceIndex(TalsaraVariant variant, ushort raw)
        {
            // 65535 is "keep last" on every variant, index 0 of both choice lists.
            if (raw == 65535) return 0;
            if (variant == TalsaraVariant.DigitalOut)
            {
                // Digital list order is Keep last, Off, On, so raw 1 maps to index 2 and raw 0 to
                // index 1.
                if (1 == raw) return 2;
                if (0 == raw) return 1;
                return -1;
            }
            // Any analog value other than the flag is "Set value", index 1.
            if (variant == TalsaraVariant.AnalogOut) return 1;
            return -1;
        }

        /// <summary>The display text of a raw safe value: keep last for the flag, the flag text for digital 0 and 1, the bare number everywhere else.</summary>
        public static string SafeValueText(TalsaraVariant variant, ushort raw)
        {
            if (raw == 65535) return "Keep last";
            // Only a digital 0 or 1 goes through the flag text. A digital 2 shows as the number.
            if (variant == TalsaraVariant.DigitalOut && 1 >= raw) return TalsaraRepowerFlag.Text(raw);
            return raw.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The value box text: the number for an analog output value other than the keep-last flag, empty otherwise.</summary>
        public static string SafeBoxText(TalsaraVariant variant, ushort raw)
        {
            return variant == TalsaraVariant.AnalogOut && raw != 65535
                ? raw.ToString(CultureInfo.InvariantCulture) : "";
        }

        /// <summary>The raw a safe choice writes; false for a choice out of range or an analog value that does not parse.</summary>
        public static bool TrySafeRaw(TalsaraVariant variant, int choice, string valueText, out ushort raw)
        {
            raw = 65535;
            // Choice 0 writes 65535, but only on the two output variants.
            if (choice == 0) return variant == TalsaraVariant.DigitalOut || variant == TalsaraVariant.AnalogOut;
            if (variant == TalsaraVariant.DigitalOut)
            {
                if (choice == 1) { raw = 0; return true; }
                if (choice == 2) { raw = 1; return true; }
                return false;
            }
            return variant == TalsaraVariant.AnalogOut && choice == 1 && TryAnalog(valueText, out raw);
        }

        /// <summary>Power-up has no keep last: 0 is Off, 1 is On, anything else gives no selection.</summary>
        public static int PowerUpChoiceIndex(ushort raw)
        {
            switch (raw)
            {
                case 1: return 1;
                case 0: return 0;
                default: return -1;
            }
        }

        /// <summary>The raw a power-up choice writes. Digital offers Off and On only; analog is a 0..1000 value.</summary>
        public static bool TryPowerUpRaw(TalsaraVariant variant, int choice, string valueText, out ushort raw)
        {
            raw = 0;
            if (variant == TalsaraVariant.DigitalOut)
            {
                if (choice == 0 || choice == 1) { raw = (ushort)choice; return true; }
                return false;
            }
            // For analog the choice is ignored and only the text counts, which must parse to
            // 0..1000.
            return variant == TalsaraVariant.AnalogOut && TryAnalog(valueText, out raw);
        }

        /// <summary>The raw a power-up write will send: -1 for nothing to send, -2 for a value that does not parse, else the raw. An analog output row whose text still equals the read value writes that value back.</summary>
        public static int PowerUpWantedRaw(TalsaraVariant variant, int read, int choice, string valueText)
        {
            // A read of -1 (TalsaraOutputState.None) means nothing was read, so nothing is sent.
            // Digital input cards have no power-up value.
            if (read < 0 || variant == TalsaraVariant.DigitalIn) return -1;
            if (variant == TalsaraVariant.DigitalOut && choice < 0) return -1;
            // Untouched analog text writes the read value back without passing through TryAnalog's
            // range check.
            if (variant == TalsaraVariant.AnalogOut && Untouched(read, valueText)) return read;
            ushort raw;
            if (!TryPowerUpRaw(variant, choice, valueText, out raw)) return -2;
            return raw;
        }

        private static bool Untouched(int read, string valueText)
        {
            if (read < 0) return false;
            int typed;
            // Trims, so " 500 " still matches a read of 500. TryAnalog does not trim.
            return int.TryParse((valueText ?? "").Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out typed) && typed == read;
        }

        /// <summary>The raw a safe-value write will send: -1 for no choice, -2 for a value that does not parse, else the raw.</summary>
        public static int SafeWantedRaw(TalsaraVariant variant, int read, int choice, string valueText)
        {
            // The -1 and -2 here match TalsaraOutputState.None and Invalid.
            if (choice < 0) return -1;
            if (variant == TalsaraVariant.AnalogOut && choice == 1 && Untouched(read, valueText)) return read;
            ushort raw;
            if (!TrySafeRaw(variant, choice, valueText, out raw)) return -2;
            return raw;
        }

        /// <summary>The display text of a power-up value: the flag text on a digital output card, the number elsewhere.</summary>
        public static string PowerUpText(TalsaraVariant variant, ushort raw)
        {
            return variant == TalsaraVariant.DigitalOut ? TalsaraRepowerFlag.Text(raw) : raw.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>On or off for a digital output value of 0 or 1, null for anything else and for other variants.</summary>
        public static bool? CardOn(TalsaraVariant variant, ushort raw)
        {
            // Example: 0 gives false, 1 gives true, 2 gives null.
            return variant == TalsaraVariant.DigitalOut && raw <= 1 ? raw == 1 : (bool?)null;
        }

        /// <summary>The lock banner; empty when the state is unknown.</summary>
        public static string LockText(int? writeLock)
        {
            // 1 is on, 0 is off, and null or any other value gives an empty banner.
            if (writeLock == 1) return "Write lock is on; ZTerminal sends the write key for you.";
            if (writeLock == 0) return "Write lock is off.";
            return "";
        }

        private static bool TryAnalog(string text, out ushort raw)
        {
            raw = 0;
            int value;
            // Accepts 0..1000 only, with no trimming and invariant culture.
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < 0 || value > 1000) return false;
            raw = (ushort)value;
            return true;
        }

        /// <summary>The power-up choice list.</summary>
        public static readonly IList<string> PowerUpChoices = Array.AsReadOnly(new string[] { "Off", "On" });

        /// <summary>Empty lists for every variant without safe controls.</summary>
        private static readonly IList<string> Empty = Array.AsReadOnly(new string[0]);
    }

    /// <summary>The automatic tick of the power-up box: a changed row ticks the box when the card's box was not ticked, and the tick is taken back when no change is left, unless the operator set the box.</summary>
    public sealed class TalsaraPowerUpAutoTick
    {
        /// <summary>The box's value after the last Load, and whether the last edit was this tick's own.</summary>
        public bool? CardBox { get; private set; }
        public bool AutoTicked { get; private set; }
        public bool UserTouched { get; private set; }

        /// <summary>
        /// A fresh load forgets both the auto tick and the operator's own setting.
        /// </summary>
        public void Load(bool? cardBox) { CardBox = cardBox; AutoTicked = false; UserTouched = false; }
        public void UserSetBox() { UserTouched = true; AutoTicked = false; }

        /// <summary>The box value to show after the rows were edited.</summary>
        public bool? PowerUpEdited(bool anyChanged, bool? currentBox)
        {
            // Once the operator sets the box, edits never change it again until the next Load.
            if (UserTouched) return currentBox;
            if (anyChanged)
            {
                // The card's box is already ticked, so no auto tick is needed and none is
                // recorded.
                if (CardBox == true) { AutoTicked = false; return currentBox; }
                AutoTicked = true;
                return true;
            }
            // Example: the card shows unticked, a row edit auto-ticks the box, and undoing the
            // edit restores unticked.
            if (AutoTicked) { AutoTicked = false; return CardBox; }
            return currentBox;
        }
    }
}
