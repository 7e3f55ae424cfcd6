using System;
using System.Collections.Generic;

namespace ZTerminal.Modbus
{
    /// Which Modbus framing a link gets.
    public static class ModbusFraming
    {
        /// The TCP framing choices.
        public const int ModbusTcp = 0;

        /// <summary>
        /// The values index TcpChoiceNames, so the two must stay in the same order.
        /// </summary>
        public const int RtuOverTcp = 1;

        public static readonly IList<string> TcpChoiceNames = Array.AsReadOnly(
            new string[] { "Modbus TCP", "RTU over TCP" });

        /// TCP framing only runs over TCP.
        public static bool UsesModbusTcp(ILink link, int tcpChoice)
        {
            // On any link other than TcpLink, the TCP choice is ignored and RTU framing is used.
            return link is TcpLink && tcpChoice != RtuOverTcp;
        }

        /// The master matching the link and the TCP choice, RTU framing otherwise.
        public static ModbusMaster CreateMaster(ILink link, int tcpChoice, SessionLog log)
        {
            return UsesModbusTcp(link, tcpChoice)
                ? (ModbusMaster)new ModbusTcpMaster(link, log)
                : new ModbusRtuMaster(link, log);
        }

        public static string FramingName(bool modbusTcp)
        {
            return modbusTcp ? "Modbus TCP framing" : "Modbus RTU framing";
        }
    }
}
