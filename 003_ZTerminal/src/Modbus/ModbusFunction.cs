/*
 * Holds the standard Modbus function codes as byte constants: reads 0x01 to 0x04, single writes
 * 0x05 and 0x06, multiple writes 0x0F and 0x10.
 */
namespace ZTerminal.Modbus;

/// <summary>
/// Modbus function codes
/// </summary>
public static class ModbusFunction
{
    /// <summary>
    /// Being const, these values are compiled into each caller, so changing one needs a rebuild of
    /// every assembly that uses it.
    /// </summary>
    public const byte ReadCoils = 0x01;
    public const byte ReadDiscreteInputs = 0x02;
    public const byte ReadHoldingRegisters = 0x03;
    public const byte ReadInputRegisters = 0x04;
    public const byte WriteSingleCoil = 0x05;
    public const byte WriteSingleRegister = 0x06;
    public const byte WriteMultipleCoils = 0x0F;
    public const byte WriteMultipleRegisters = 0x10;
}
