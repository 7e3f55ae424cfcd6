using ZTerminal.Modbus;
using ZTerminal.Sim;
using ZTerminal.Talsara;

namespace ZTerminal.Tests;

/// <summary>A simulated TALSARA on the line as the program joins one: a stream link and the framing's master.</summary>
static class Bench
{
    public static ModbusMaster Master(SimulatedTalsara sim) =>
        ModbusFraming.CreateMaster(new StreamLink("sim", new SimulatedObleroStream(sim)), ModbusFraming.RtuOverTcp, new SessionLog());

    public static TalsaraDevice Talsara(SimulatedTalsara sim, byte unit = 1) => new TalsaraDevice(Master(sim), unit);

    public static SimulatedTalsara Sim(TalsaraVariant variant, bool v3 = false) => new SimulatedTalsara(variant) { V3 = v3 };
}
