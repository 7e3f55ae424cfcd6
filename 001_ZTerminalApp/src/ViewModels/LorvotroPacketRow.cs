/*
 * Turns one received Lorvotro packet into a single display line of timestamp, sender and signal
 * strength, keeping the packet on the row; ToString returns that line, so a list shows and copies
 * exactly it.
 */
using System.Globalization;
using ZTerminal.Lorvotro;
using ZTerminal.Modules;

namespace ZTerminal.App.ViewModels
{
    public sealed class LorvotroPacketRow
    {
        public LorvotroPacketRow(LorvotroPacket packet)
        {
            Packet = packet;
            OmsHeader h = packet.Header;
            // Without a header the sender is a placeholder; otherwise it is the ManufacturerCode
            // flag or, failing that, the id in hex, so 171 becomes 0x00AB.
            string who = h == null
                ? "(no header)"
                : ManufacturerCode.Flag(h.ManufacturerId)
                    ?? "0x" + h.ManufacturerId.ToString("X4", CultureInfo.InvariantCulture);
            string maker = h == null ? null : ManufacturerCode.Name(h.ManufacturerId);
            // The maker name is added only when it says more than the label already chosen.
            if (maker != null && maker.Length > 0 && maker != who)
                who += " (" + maker + ")";
            if (h != null)
                who += " " + h.DeviceId.ToString("X8", CultureInfo.InvariantCulture)
                    + " type " + h.DeviceType.ToString(CultureInfo.InvariantCulture);
            Text = packet.TimestampText + "  " + who + "  "
                + packet.Rssi.ToString(CultureInfo.InvariantCulture) + " dBm";
        }

        public LorvotroPacket Packet { get; private set; }
        public string Text { get; private set; }
        public override string ToString() { return Text; }
    }
}
