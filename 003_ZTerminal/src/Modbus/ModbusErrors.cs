using System;
using System.Globalization;

namespace ZTerminal.Modbus
{
    /// The slave answered with an exception reply.
    public sealed class ModbusException : Exception
    {
        /// <summary>
        /// The code appears in decimal in the message, and the function appears in hex.
        /// </summary>
        public ModbusException(byte unitId, byte function, byte code)
            : base("Modbus exception " + Describe(code) + " (code " + code +
                ") from unit " + unitId + " for function 0x" + function.ToString("X2", CultureInfo.InvariantCulture))
        {
            UnitId = unitId;
            Function = function;
            Code = code;
        }

        public byte UnitId { get; private set; }

        public byte Function { get; private set; }

        public byte Code { get; private set; }

        public bool IsWriteLocked
        {
            // Code 0x04, slave device failure, is taken to mean a write lock. Describe's text says
            // the same for OBLERO.
            get { return Code == 0x04; }
        }

        public static string Describe(byte code)
        {
            // Codes 0x01 to 0x06 get names. Any other code is reported as unknown.
            switch (code)
            {
                case 0x01:
                    return "illegal function";
                case 0x02:
                    return "illegal data address";
                case 0x03:
                    return "illegal data value";
                case 0x04:
                    return "slave device failure (write lock on OBLERO)";
                case 0x05:
                    return "acknowledge";
                case 0x06:
                    return "slave device busy";
                default:
                    return "unknown";
            }
        }
    }

    /// A reply came back but did not match the request, or was damaged.
    public sealed class ModbusFrameException : Exception
    {
        public ModbusFrameException(string message, byte[] frame)
            : base(message)
        {
            // A null frame becomes an empty array, so Frame can be logged without a null check.
            Frame = frame ?? new byte[0];
        }

        public byte[] Frame { get; private set; }
    }

    /// The slave did not answer inside the silence window.
    public sealed class ModbusNoReplyException : Exception
    {
        public ModbusNoReplyException(string message)
            : base(message)
        {
        }
    }
}
