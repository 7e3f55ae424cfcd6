/*
 * Takes a simulated TALSARA unit through one overview round: find its unit id by broadcast, read
 * its settings and V3 diagnostics, then let TalsaraTypeFinder pick the variant, with a probe run
 * passed in as the fallback.
 */
using ZTerminal.Bootloader;
using ZTerminal.Modbus;
using ZTerminal.Sim;
using ZTerminal.Talsara;

namespace ZTerminal.Tests;

public class OverviewTests
{
    /// <summary>
    /// Without v3 firmware the type is found by probing and the update needs a power cycle. With v3
    /// it comes from the board diagnostics and the update runs in place.
    /// </summary>
    [Theory]
    [InlineData(false, "8DI (detected)", UpdateMethodText.PowerCycle)]
    [InlineData(true, "8DI (board)", UpdateMethodText.InPlace)]
    public void OneTalsaraIoRoundFromBroadcast(bool v3, string type, string update)
    {
        SimulatedTalsara sim = Bench.Sim(TalsaraVariant.DigitalIn, v3);
        TalsaraDevice device = Bench.Talsara(sim, (byte)TalsaraDevice.Discover(Bench.Master(sim)));
        TalsaraSettings settings = device.ReadSettings();
        TalsaraDiagnostics diagnostics = device.ReadV3Diagnostics(settings);
        TalsaraTypeFinding finding = TalsaraTypeFinder.Find(diagnostics, () => TalsaraProbe.Run(device));
        Assert.Equal((true, TalsaraVariant.DigitalIn, type), (finding.Found, finding.Variant, finding.RowText));
        Assert.Equal(update, OverviewLines.TalsaraUpdateMethod(true, diagnostics).Value);
    }

    [Fact]
    public void TalsaraIoChosenButAViAnswers()
    {
        TalsaraDevice device = Bench.Talsara(Bench.Sim(TalsaraVariant.Vi3, v3: true));
        TalsaraTypeFinding finding = TalsaraTypeFinder.Find(device.ReadV3Diagnostics(device.ReadSettings()), () => TalsaraProbe.Run(device));
        // Found is false when the unit that answers is not the I/O type chosen, and the row and
        // Detail name the V-I type instead.
        Assert.Equal((false, "V-I (detected)"), (finding.Found, finding.RowText));
        Assert.Equal("Settings and counters read. Type V-I detected - use the TALSARA V-I screen.", finding.Detail);
    }
}
