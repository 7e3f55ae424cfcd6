/*
 * Checks the operator sentences that FirmwareUploadPlan.ResultSentence builds from a LegacyResult.
 * A refused image reads as nothing sent even when LinkLost is also set, and a lost link is worded
 * differently depending on whether the device was left in update mode.
 */
using ZTerminal.Bootloader;

namespace ZTerminal.Tests;

public class LegacyResultSentenceTests
{
    [Fact]
    public void RefusedImageAndLostLinkAreWorded()
    {
        Assert.Equal("This file is not for this device. Nothing was sent.",
            FirmwareUploadPlan.ResultSentence(new LegacyResult { Outcome = LegacyOutcome.ImageRejected, LinkLost = true }));
        Assert.Equal("The connection was lost and the device keeps its firmware. Connect again and start again.",
            FirmwareUploadPlan.ResultSentence(new LegacyResult { Outcome = LegacyOutcome.NotTriggered, LinkLost = true }));
        // Only the opening sentence is pinned here. It must carry the PacketsSent count of 12.
        Assert.StartsWith("The connection was lost at 12 packets and the device stays in update mode.",
            FirmwareUploadPlan.ResultSentence(new LegacyResult { Outcome = LegacyOutcome.BodyFailed, LinkLost = true, LeftInBootloader = true, PacketsSent = 12 }));
    }
}
