/*
 * Declares how an upload is started and which firmware family it targets.
 */
namespace ZTerminal.Bootloader;

public enum UploadMethod
{
    PowerCycle,
    Recovery
}

public enum FirmwareTarget
{
    Oblero,
    Talsara
}
