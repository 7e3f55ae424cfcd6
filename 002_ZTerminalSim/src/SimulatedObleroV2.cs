/*
 * Simulates a Modbus-style device on one loop. Handle passes a request frame to Parse, which
 * checks the address, function code, length and Crc16. Read, WriteSingle or WriteMultiple then
 * build a reply from the p1 bytes, the p2 words or the per-meter register table, and RingLimited
 * trims it to what the modem ring lets through. A null return means no reply at all.
 * AdvanceSeconds and PowerCycle both call Restart, which zeroes p2[1], p2[2] and every register
 * but keeps p1 and the rest of p2.
 */
using ZTerminal.Modbus;

namespace ZTerminal.Sim;

public sealed class SimulatedObleroV2
{
    public const uint FirmwareV210 = 188213802;
    public const uint FactoryV18 = 395830808;
    public const int ModemRingBytes = 128;

    /// <summary>
    /// Indexed [meter, register], with meterLimit rows and RegisterCount columns as set by the
    /// constructor.
    /// </summary>
    private readonly uint[,] registers;
    private readonly int meterLimit;
    public SimulatedObleroV2()
        : this(1, false)
    {
    }

    private readonly byte[] p1 = new byte[6];
    private readonly uint[] p2 = new uint[15];
    /// <summary>
    /// extended trades meters for registers: 4 meters of 64 registers, otherwise 10 meters of 24.
    /// p1[0] holds the unit id and p1[5] the meter count, which starts at 1.
    /// </summary>
    public SimulatedObleroV2(byte unitId, bool extended)
    {
        Extended = extended;
        meterLimit = extended ? 4 : 10;
        RegisterCount = extended ? 64 : 24;
        registers = new uint[meterLimit, RegisterCount];
        p1[0] = unitId;
        p1[1] = 5;
        p1[2] = 48;
        p1[3] = 1;
        p1[4] = 0;
        p1[5] = 1;
        p2[2] = 866;
        p2[3] = FactoryV18;
        p2[4] = FirmwareV210;
        p2[6] = 12699119;
        for (int i = 0; i < 7; i++)
            p2[7 + i] = (uint)(33 + 11 * i);
        p2[14] = 1010;
        registers[0, 0] = 12345678;
    }

    public bool Extended { get; private set; }
    public byte UnitId { get { return p1[0]; } }
    public int MeterCount { get { return p1[5]; } }
    public int RegisterCount { get; private set; }
    public int EepromWrites { get; private set; }
    public int Silenced { get; private set; }
    public byte P1(int index) { return p1[index]; }
    public uint P2(int index) { return p2[index]; }
    public uint Register(int meter, int index) { return registers[meter, index]; }
    public void SetRegister(int meter, int index, uint value)
    { registers[meter, index] = value; }
    public void SetMeterCount(int count) { p1[5] = (byte)count; }

    public int PowerCycles { get; private set; }
    public void PowerCycle()
    {
        Restart();
        PowerCycles++;
    }

    public int SelfResets { get; private set; }
    /// <summary>
    /// p2[2] counts seconds, and once it reaches 86400 the device restarts itself. From the initial
    /// 866, advancing 85534 seconds triggers a restart. Seconds past 86400 in the same call are
    /// lost because Restart sets the count to 0.
    /// </summary>
    public void AdvanceSeconds(int seconds)
    {
        if (seconds < 0)
            throw new System.ArgumentOutOfRangeException("seconds");
        p2[2] += (uint)seconds;
        if (p2[2] >= 86400)
        {
            Restart();
            SelfResets++;
        }
    }
    private void Restart()
    {
        p2[1] = 0;
        p2[2] = 0;
        System.Array.Clear(registers, 0, registers.Length);
    }

    /// <summary>
    /// Silenced counts only frames that Parse refuses; a reply dropped by RingLimited also returns
    /// null but is not counted.
    /// </summary>
    public byte[] Handle(byte[] frame)
    {
        var reply = Parse(frame);
        if (reply == null)
        {
            Silenced++;
            return null;
        }
        return RingLimited(reply);
    }
    private byte[] Parse(byte[] f)
    {
        if (f == null || f.Length < 8)
            return null;
        // Address 0xFF reaches any unit, and the reply then carries 0xFF instead of the unit id.
        bool anyone = f[0] == 0xFF;
        if (!anyone && f[0] != p1[0])
            return null;                  // a stranger to this loop
        switch (f[1])
        {
            case 0x03:
                if (f.Length != 8 || !Crc16.Check(f))
                    return null;
                // f[2] is taken as the meter index, f[3] as the start register, and f[4] and f[5]
                // as the word count.
                return Read(anyone ? (byte)0xFF : p1[0], f[2], f[3], f[4], f[5]);
            case 0x06:
                if (f.Length != 8 || !Crc16.Check(f))
                    return null;
                return WriteSingle(anyone ? (byte)0xFF : p1[0], f[2], f[3], f[4], f[5]);
            case 0x10:
                if (f.Length != 13 || !Crc16.Check(f))
                    return null;
                return WriteMultiple(anyone ? (byte)0xFF : p1[0], f);
        }
        return null;
    }
    private byte[] Read(byte unit, int meter, int reg, int countHigh, int count)
    {
        if (meter >= p1[5])
            return null;
        if (countHigh != 0)
            return null;
        byte[] values;
        // Registers are 32-bit, two 16-bit words each, so word address reg maps to register reg/2
        // and an odd count loses its last word. Example: reg 4 with count 4 reads registers 2 and
        // 3 into 8 bytes.
        if (reg <= RegisterCount * 2 - 2)
        {
            if (reg + count > RegisterCount * 2)
                return null;
            values = new byte[4 * (count / 2)];
            for (int i = 0; i < count / 2; i++)
                Put32(values, 4 * i, registers[meter, reg / 2 + i]);
        }
        else if (reg >= 128 && reg <= 133)
        {
            // Each p1 byte is served as the low byte of its own word, and the high byte stays 0.
            if (reg - 128 + count > p1.Length)
                return null;
            values = new byte[2 * count];
            for (int i = 0; i < count; i++)
                values[2 * i + 1] = p1[reg - 128 + i];
        }
        else if (reg >= 160 && reg <= 188)
        {
            // The p2 area spans 30 words from 160, two per uint, so reg 164 with count 2 returns
            // p2[2].
            if (reg - 160 + count > p2.Length * 2)
                return null;
            values = new byte[4 * (count / 2)];
            for (int i = 0; i < count / 2; i++)
                Put32(values, 4 * i, p2[(reg - 160) / 2 + i]);
        }
        else
            return null;
        var inner = new byte[2 + values.Length];
        inner[0] = 0x03;
        inner[1] = (byte)values.Length;
        System.Array.Copy(values, 0, inner, 2, values.Length);
        return ModbusRequest.Rtu(unit, inner);
    }
    private byte[] WriteSingle(byte unit, int meter, int reg, int valueHigh, int value)
    {
        if (meter != 0 || valueHigh != 0)
            return null;
        // Only the six p1 words can be written singly, and only with meter 0.
        if (reg < 128 || reg > 133)
            return null;
        if (!Accepts(reg, value))
            return null;
        p1[reg - 128] = (byte)value;
        EepromWrites++;
        return ModbusRequest.Rtu(unit, new byte[]{ 0x06, 0, (byte)reg, 0, (byte)value });
    }
    private bool Accepts(int reg, int value)
    {
        switch (reg)
        {
            case 129: return value >= 5;
            case 130: return value >= 48 && value <= 64;
            case 131: return Extended ? value == 1 : value <= 1;
            case 132: return value <= 4;
            case 128: return true;
            // Covers 133, the meter count in p1[5], and caps it at meterLimit so that a count
            // written here never exceeds the register table's rows.
            default: return value >= 1 && value <= meterLimit;
        }
    }
    private byte[] WriteMultiple(byte unit, byte[] f)
    {
        int reg = f[3];
        if (f[2] != 0)
            return null;
        // Only p2[0] and p2[6] to p2[14] are writable. The frame must carry quantity 2 and byte
        // count 4, with the value big-endian in f[7] to f[10].
        if (reg != 160 && (reg < 172 || reg > 188))
            return null;
        if (f[4] != 0 || f[5] != 2 || f[6] != 4)
            return null;
        p2[(reg - 160) / 2] = ((uint)f[7] << 24) | ((uint)f[8] << 16) | ((uint)f[9] << 8) | f[10];
        EepromWrites++;
        return ModbusRequest.Rtu(unit, new byte[]{ 0x10, 0, (byte)reg, 0, 2 });
    }
    /// <summary>
    /// Replies of up to 128 bytes pass whole and 129 bytes leave only the last byte. 130 to 256
    /// bytes give no reply, and longer replies keep their first count % 256 bytes, so 300 bytes
    /// become 44.
    /// </summary>
    private static byte[] RingLimited(byte[] reply)
    {
        int count = reply.Length;
        if (count <= ModemRingBytes)
            return reply;
        if (count == ModemRingBytes + 1)
            return new byte[]{ reply[count - 1] };
        if (count > 2 * ModemRingBytes)
        {
            var cut = new byte[count % 256];
            System.Array.Copy(reply, cut, cut.Length);
            return cut;
        }
        return null;
    }
    /// <summary>
    /// Stores value big-endian, most significant byte first.
    /// </summary>
    private static void Put32(byte[] buffer, int at, uint value)
    {
        buffer[at] = (byte)(value >> 24);
        buffer[at + 1] = (byte)(value >> 16);
        buffer[at + 2] = (byte)(value >> 8);
        buffer[at + 3] = (byte)value;
    }
}
