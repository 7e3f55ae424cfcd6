using System;

namespace ZTerminal.Sim
{
    /// <summary>The device under test: product name, hardware type, Modbus address and firmware.</summary>
    public sealed class BenchProfile
    {
        /// <summary>
        /// Both a null and an empty product are refused. A null firmware is stored as empty, so
        /// Firmware is never null.
        /// </summary>
        public BenchProfile(string product, byte hardwareType, int modbusAddress, string firmware)
        {
            if (string.IsNullOrEmpty(product)) throw new ArgumentNullException("product");
            Product = product;
            HardwareType = hardwareType;
            ModbusAddress = modbusAddress;
            Firmware = firmware ?? "";
        }

        public string Product { get; private set; }
        public byte HardwareType { get; private set; }
        public int ModbusAddress { get; private set; }
        public string Firmware { get; private set; }

        /// <summary>The OBLERO radio module as it runs in an OBLERO RTU.</summary>
        public static BenchProfile ObleroV30()
        {
            return new BenchProfile("OBLERO RTU", 0x08, 1, "v3.0 07.09.2026");
        }

        public override string ToString()
        {
            // ModbusAddress prints in decimal, so address 1 shows as "id 1" between the product
            // and the firmware text.
            return Product + " id " + ModbusAddress + " " + Firmware;
        }
    }
}
