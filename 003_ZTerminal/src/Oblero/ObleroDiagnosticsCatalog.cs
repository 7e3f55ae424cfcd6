namespace ZTerminal.Oblero;

using System;
using System.Collections.Generic;

// The 31 diagnostics counters, in index order.
public static class ObleroDiagnosticsCatalog
{
    /// <summary>
    /// A read-only view: callers can index the list but cannot replace entries. Each entry's first
    /// argument is its counter index and equals its position in the list, so inserting or
    /// reordering a row shifts the meaning of every later counter. Indexes 2, 14, 22 and 30 pack
    /// more than one value and are written out by ObleroDiagnosticsText; every other index prints
    /// as a plain number.
    /// </summary>
    public static readonly IList<CounterInfo> Items = Array.AsReadOnly(new CounterInfo[]
    {
        new(0, "Identity", "Map version", "Version of this card's register map.", false, false),
        new(1, "Health", "Uptime (min)", "Minutes since the last restart, up to 1440.", false, false),
        new(2, "Identity", "Reset cause", "Why the card last restarted.", false, false),
        new(3, "Health", "Error flags", "Sticky bits: meter receive overrun and receive buffer full.", false, true),
        new(4, "Meter link", "Meter UART overruns", "Times the meter receiver was not read in time.", true, true),
        new(5, "Meter link", "Meter buffer full", "Times the meter receive buffer was full.", true, true),
        new(6, "Health", "Longest loop (ms)", "Longest main loop pass since the last clear.", false, false),
        new(7, "Health", "EEPROM writes", "Times the settings were saved to permanent memory.", true, false),
        new(8, "Meter link", "Meter read rounds", "Meter read rounds completed.", true, false),
        new(9, "Meter link", "Dropped meter lines", "Meter lines dropped because the line buffers were full.", true, true),
        new(10, "Communication", "Frames OK", "Modbus frames received with a correct checksum.", true, false),
        new(11, "Communication", "CRC errors", "Modbus frames received with a wrong checksum.", true, true),
        new(12, "Communication", "Rejected reads", "Read requests refused because of the requested count.", true, false),
        new(13, "Health", "Counter clears", "How many times the counters were cleared.", true, false),
        new(14, "Identity", "Bootloader caps", "What the update loader on this card can do.", false, false),
        new(15, "Identity", "Build", "Firmware build number.", false, false),
        new(16, "Meter link", "Meter speed timeouts", "Meter speed changes that timed out, normally 0.", true, true),
        new(17, "Communication", "Resyncs", "Half-received frames dropped after a pause on the bus.", true, false),
        new(18, "Communication", "Exceptions sent", "Modbus error replies the card sent.", true, false),
        new(19, "Communication", "UART overruns", "Times the modem receiver overran.", true, true),
        new(20, "Communication", "Dropped bytes", "Modem bytes dropped because the receive buffer was full.", true, true),
        new(21, "Communication", "Parity errors", "Modem bytes with a wrong parity bit, dropped.", true, true),
        new(22, "Identity", "OBIS table", "Where the OBIS table came from and its row count.", false, false),
        new(23, "Meter link", "Meter parity errors", "Meter bytes with a wrong parity bit, line dropped.", true, true),
        new(24, "Meter link", "Meter long lines", "Meter lines too long to store, dropped.", true, true),
        new(25, "Meter link", "Meter framing errors", "Meter bytes with no stop bit, often a speed mismatch.", true, true),
        new(26, "Meter link", "Meter silent rounds", "Read rounds where the meter sent nothing.", true, false),
        new(27, "Meter link", "Meter checksum errors", "Meter telegrams whose checksum did not match.", true, true),
        new(28, "Communication", "Dropped replies", "Replies dropped because the modem send buffer was full.", true, true),
        new(29, "Meter link", "Meter filter rejects", "Meter lines the line filter rejected.", true, false),
        new(30, "Lock and watchdog", "Write lock", "Write protection state and writes refused while it was on.", false, false),
    });
}
