/*
 * Provides the request and reply cycle shared by the RTU and TCP masters. Each public read or
 * write builds a PDU with ModbusRequest and hands it to Transact. Each subclass implements
 * Transact by framing the request, calling Exchange to send it and collect the raw reply, and
 * passing the parsed reply to Validate. Exchange runs SendAndRead, which waits out the request
 * gap, clears pending input, writes, logs and reads a frame through one shared reader. The timeout
 * and gap properties are plain settings that callers change around a run of requests, and every
 * exchange reads them again.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace ZTerminal.Modbus
{
    /// One request, one reply. Framing, logging, timeout and retry live here.
    public abstract class ModbusMaster
    {
        public const string FirstSilenceRetryNote =
            "first request unanswered - sent once more (OBLERO drops the first request after " +
            "other-speed traffic on the line)";

        readonly SilenceFramedReader reader = new SilenceFramedReader();
        /// <summary>
        /// Counts Exchange calls over the master's life; only the very first can trigger the
        /// silence retry.
        /// </summary>
        int exchanges;
        /// <summary>
        /// Restarted after every read, so it measures time since the last exchange ended. It is not
        /// running before the first exchange.
        /// </summary>
        readonly Stopwatch sinceLastReply = new Stopwatch();

        protected ModbusMaster(ILink link, SessionLog log)
        {
            if (link == null)
            {
                throw new ArgumentNullException("link");
            }
            Link = link;
            Log = log ?? new SessionLog();
            // Defaults: one second for a reply, 80 ms for SilenceMs and replies of up to 300
            // bytes.
            ResponseTimeoutMs = 1000;
            SilenceMs = 80;
            MaxFrameBytes = 300;
        }

        public ILink Link { get; private set; }

        public SessionLog Log { get; private set; }

        public int ResponseTimeoutMs { get; set; }

        public int SilenceMs { get; set; }

        /// Longest reply the reader accepts.
        public int MaxFrameBytes { get; set; }

        /// When the first reply does not come, send the exchange once more before giving up.
        public bool RetryFirstSilence { get; set; }

        /// Least time between one reply and the next request. Zero leaves requests back to back.
        public int MinRequestGapMs { get; set; }

        /// Hold off until MinRequestGapMs has passed since the last reply.
        void WaitRequestGap()
        {
            int gap = MinRequestGapMs;
            if (gap <= 0)
            {
                return;
            }
            // Example with a 25 ms gap: 10 ms since the last reply leaves about 15 ms of sleep,
            // rechecked in the loop. Before any exchange the stopwatch is stopped, so since counts
            // as 0 and the full gap is waited.
            long since = sinceLastReply.IsRunning ? sinceLastReply.ElapsedMilliseconds : 0;
            var wait = Stopwatch.StartNew();
            while (since + wait.ElapsedMilliseconds < gap)
            {
                Thread.Sleep((int)Math.Max(1, gap - since - wait.ElapsedMilliseconds));
            }
        }

        /// <summary>
        /// Implementations frame pdu, exchange it and return the validated reply. pdu[0] is the
        /// function code the reply is checked against.
        /// </summary>
        public abstract ModbusReply Transact(byte unitId, byte[] pdu);

        public ushort[] ReadHoldingRegisters(byte unitId, ushort address, ushort count)
        {
            ModbusReply reply = Transact(unitId, ModbusRequest.ReadHoldingRegisters(address, count));
            return reply.Registers();
        }

        public ushort[] ReadInputRegisters(byte unitId, ushort address, ushort count)
        {
            ModbusReply reply = Transact(unitId, ModbusRequest.ReadInputRegisters(address, count));
            return reply.Registers();
        }

        public bool[] ReadCoils(byte unitId, ushort address, ushort count)
        {
            ModbusReply reply = Transact(unitId, ModbusRequest.ReadCoils(address, count));
            return reply.Coils(count);
        }

        public bool[] ReadDiscreteInputs(byte unitId, ushort address, ushort count)
        {
            ModbusReply reply = Transact(unitId, ModbusRequest.ReadDiscreteInputs(address, count));
            return reply.Coils(count);
        }

        /// Returns the value the slave echoed back.
        public ushort WriteSingleRegister(byte unitId, ushort address, ushort value)
        {
            ModbusReply reply = Transact(unitId, ModbusRequest.WriteSingleRegister(address, value));
            // An echo naming another address raises ModbusFrameException, the same exception class
            // that a wrong unit or function raises.
            if (reply.EchoAddress != address)
            {
                throw new ModbusFrameException(
                    "FC06 echo address 0x" + reply.EchoAddress.ToString("X4", CultureInfo.InvariantCulture) +
                    " != 0x" + address.ToString("X4", CultureInfo.InvariantCulture),
                    reply.Data);
            }
            // The echoed value is returned as sent back, without being compared to value.
            return reply.EchoValue;
        }

        public ushort WriteMultipleRegisters(byte unitId, ushort address, ushort[] values)
        {
            ModbusReply reply = Transact(unitId, ModbusRequest.WriteMultipleRegisters(address, values));
            if (reply.EchoAddress != address)
            {
                throw new ModbusFrameException(
                    "FC16 echo address 0x" + reply.EchoAddress.ToString("X4", CultureInfo.InvariantCulture) +
                    " != 0x" + address.ToString("X4", CultureInfo.InvariantCulture),
                    reply.Data);
            }
            return reply.EchoValue;
        }

        /// int32, high word in the first register.
        public ushort WriteInt32(byte unitId, ushort address, int value)
        {
            // Example: -2 is 0xFFFFFFFE and goes out as 0xFFFF then 0xFFFE.
            return WriteMultipleRegisters(
                unitId,
                address,
                new ushort[] { (ushort)((uint)value >> 16), (ushort)(value & 0xFFFF) });
        }

        /// FC05. 0xFF00 is on, 0x0000 is off, the spec allows nothing else.
        public bool WriteSingleCoil(byte unitId, ushort address, bool on)
        {
            ModbusReply reply = Transact(unitId, ModbusRequest.WriteSingleCoil(address, on));
            if (reply.EchoAddress != address)
            {
                throw new ModbusFrameException(
                    "FC05 echo address 0x" + reply.EchoAddress.ToString("X4", CultureInfo.InvariantCulture) +
                    " != 0x" + address.ToString("X4", CultureInfo.InvariantCulture),
                    reply.Data);
            }
            // Any echoed value other than 0xFF00 reads as off.
            return reply.EchoValue == 0xFF00;
        }

        public ushort WriteMultipleCoils(byte unitId, ushort address, bool[] coils)
        {
            ModbusReply reply = Transact(unitId, ModbusRequest.WriteMultipleCoils(address, coils));
            if (reply.EchoAddress != address)
            {
                throw new ModbusFrameException(
                    "FC0F echo address 0x" + reply.EchoAddress.ToString("X4", CultureInfo.InvariantCulture) +
                    " != 0x" + address.ToString("X4", CultureInfo.InvariantCulture),
                    reply.Data);
            }
            return reply.EchoValue;
        }

        /// Send a frame, collect the reply, throw ModbusNoReplyException on silence.
        protected byte[] Exchange(byte[] frame, Func<byte[], int, bool> isComplete)
        {
            Stream stream = Link.Stream;
            if (stream == null)
            {
                throw new InvalidOperationException("Link " + Link.Name + " is not open");
            }

            // first is true only on the first call ever, whether or not it succeeds, so later
            // silences are never retried.
            bool first = exchanges++ == 0;
            byte[] reply = SendAndRead(stream, frame, isComplete);
            // Only total silence is retried; a partial reply goes on to be parsed.
            if (reply.Length == 0 && first && RetryFirstSilence)
            {
                Log.Warning("no reply from " + Link.Name + " within " + ResponseTimeoutMs + " ms");
                Log.Info(FirstSilenceRetryNote);
                reply = SendAndRead(stream, frame, isComplete);
            }
            // The warning is logged once per silent attempt, so a retried exchange that stays
            // silent logs two.
            if (reply.Length == 0)
            {
                Log.Warning("no reply from " + Link.Name + " within " + ResponseTimeoutMs + " ms");
                throw new ModbusNoReplyException(
                    "No reply from " + Link.Name + " within " + ResponseTimeoutMs + " ms");
            }
            Log.Rx(reply);
            return reply;
        }

        /// One send, one wait for the reply, returning whatever arrived, nothing on silence.
        byte[] SendAndRead(Stream stream, byte[] frame, Func<byte[], int, bool> isComplete)
        {
            WaitRequestGap();
            // Input is cleared before writing, so bytes left from earlier traffic are not read as
            // this request's reply.
            Link.DiscardInput();
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
            Log.Tx(frame);

            try
            {
                // An empty result here is what Exchange turns into ModbusNoReplyException.
                return reader.ReadFrame(stream, ResponseTimeoutMs, SilenceMs, MaxFrameBytes, isComplete);
            }
            finally
            {
                // The gap is counted from the end of every read, reply or not.
                sinceLastReply.Restart();
            }
        }

        protected static ModbusReply Validate(ModbusReply reply, byte unitId, byte function, byte[] frame)
        {
            // Unit and function are checked before the exception flag. A reply naming another unit
            // or function raises ModbusFrameException, and only a matching reply can raise
            // ModbusException.
            if (reply.UnitId != unitId)
            {
                throw new ModbusFrameException(
                    "Reply from unit " + reply.UnitId + ", expected " + unitId,
                    frame);
            }
            if (reply.Function != function)
            {
                throw new ModbusFrameException(
                    "Reply function 0x" + reply.Function.ToString("X2", CultureInfo.InvariantCulture) +
                    ", expected 0x" + function.ToString("X2", CultureInfo.InvariantCulture),
                    frame);
            }
            if (reply.IsException)
            {
                throw new ModbusException(reply.UnitId, reply.Function, reply.ExceptionCode);
            }
            return reply;
        }
    }
}
