/*
 * Enumerations for a Lorvotro device: the kind of reply recognised, how a Bluetooth connect ended,
 * the Bluetooth fields, the link modes and how a received packet row is applied.
 */
namespace ZTerminal.Lorvotro;

public enum LorvotroResponseKind
{
    Unknown,
    DeviceInfo,
    FirmwareInfo,
    Rtc,
    RtcWritten,
    Reset,
    RadioConfig,
    RadioConfigWritten,
    DeviceListPage,
    DeviceListCleared,
    DeviceListAppended,
    DeviceListSaved,
    PacketReceived,
    MessageSent
}

public enum LorvotroBtConnectResult
{
    Unknown,
    Connected,
    Failed,
    ConnectionDown
}

public enum LorvotroBtField
{
    ProfileRole,
    ClassOfDevice,
    DeviceAddress,
    DeviceName,
    DefaultAuth,
    BleModemMode,
    BatteryEnable,
    CharacteristicMax
}

public enum LorvotroLinkMode
{
    Off,
    SMode,
    TMode,
    CtMode
}

public enum LorvotroPacketRowAction
{
    Update,
    Add,
    ModelOnly,
}
