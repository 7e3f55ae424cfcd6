using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZTerminal.App.Services;
using ZTerminal.Talsara;
using ZTerminal.Modbus;

namespace ZTerminal.App.ViewModels;

/// <summary>Base for the screens that talk to a TALSARA meter over the shared line.</summary>
/// <remarks>
/// <para>
/// Every screen that talks to the meter rides the same line, and only one of
/// them may talk at a time. <see cref="ConnectionViewModel"/> keeps track of
/// which screen holds the line, and <see cref="CanUse"/> disables a screen's
/// own buttons while the line is not free for it.
/// </para>
///
/// <para>
/// A screen that tabs reports it by overriding <see cref="SelectedTabIndex"/>.
/// </para>
///
/// <para>
/// Worker exceptions go through <see cref="SessionLog"/> and are shown in
/// <see cref="Fault"/>.
/// </para>
/// </remarks>
public abstract partial class TalsaraScreenViewModel : ObservableObject, IScreenShown
{
    private readonly ConnectionViewModel connection;
    private readonly SessionLog          log;

    [ObservableProperty] private int unitId = 1;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string fault = "";
    [ObservableProperty] private string settingsText = "Not read yet.";

    /// <summary>
    /// True once at least one Read settings has answered. Until then the
    /// address box is empty.
    /// </summary>
    public bool SettingsRead { get; private set; }

    [ObservableProperty] private string newAddress = "";

    /// <summary>
    /// <c>P_SAVE_ON_RESET_CONFIG</c>. Whether the device keeps the set-up
    /// across a restart.
    /// </summary>
    [ObservableProperty] private bool? saveOnResetOn;

    /// <summary>
    /// What the device last said, for showing below the tick box. Empty
    /// while the value is one of the two known codes.
    /// </summary>
    [ObservableProperty] private string saveOnResetReported = "";

    /// <summary>
    /// <c>P_OUTPUT_SETTING_ON_REPOWER</c>. Whether the set-up the device powers
    /// up with is the one last saved.
    /// </summary>
    [ObservableProperty] private bool? outputOnRepowerOn;

    /// <summary>
    /// What the device last said, for showing below the tick box. Empty
    /// while the value is one of the two known codes.
    /// </summary>
    [ObservableProperty] private string outputOnRepowerReported = "";

    private readonly ScreenFault screenFault = new();

    protected TalsaraScreenViewModel(ConnectionViewModel connection, SessionLog? log)
    {
        ArgumentNullException.ThrowIfNull(connection);
        this.connection = connection;
        this.log = log ?? new SessionLog();
        // CanUse reads state held by the connection, so it is re-raised whenever the link or the
        // line's use changes; otherwise buttons would stay in a stale enabled state.
        connection.LinkStateChanged += (bool linked) => OnPropertyChanged(nameof(CanUse));
        connection.LineUseChanged += () => OnPropertyChanged(nameof(CanUse));
    }

    protected SessionLog Log => log;
    protected ConnectionViewModel Connection => connection;

    /// <summary>True while nothing of this screen&apos;s is running, the line is
    /// not taken by another screen, and the terminal is neither sending nor
    /// uploading.</summary>
    /// <remarks>
    /// A screen that already owns the line still reports free.
    /// </remarks>
    public bool CanUse =>
        connection.IsLinked && !IsBusy && !connection.IsTerminalSending
        && !connection.IsUploading
        && !connection.LineBusyFor(this);

    /// <summary>
    /// IsBusy is part of CanUse, so every change to it must re-raise CanUse.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanUse));

    /// <summary>The tab this screen is showing.</summary>
    /// <remarks>
    /// Overridden by whichever screens keep a <c>TabControl</c>. Screens that
    /// do not keep the default.
    /// </remarks>
    protected virtual int SelectedTabIndex => 0;
    protected virtual void TabShown(int index) { }

    /// <summary>
    /// Called when this screen comes to the front; passes on the tab it is
    /// showing.
    /// </summary>
    public void ScreenShown() => TabShown(SelectedTabIndex);

    protected Modbus.ModbusMaster NewMaster()
    {
        // Inside Busy this exception is caught like any other and shown as the screen's fault.
        _ = connection.Link ?? throw new InvalidOperationException("Not connected");
        return connection.CreateModbusMaster(log);
    }

    /// <summary>
    /// A new master and device are built on every call, so the UnitId in force at that moment is
    /// the one used.
    /// </summary>
    protected TalsaraDevice Device() =>
        new(NewMaster(), ModbusUnit.ToByte(UnitId));

    /// <summary>
    /// A screen whose device work is asked on the wire returns true and
    /// claims the line for the duration of <see cref="Busy"/>.
    /// </summary>
    protected virtual bool ClaimsLine => false;

    /// <summary>Run <paramref name="work"/> off the UI thread, guarded by
    /// <see cref="IsBusy"/>.
    /// Exceptions go to the <see cref="SessionLog"/> and are shown.
    /// <paramref name="after"/> runs on the dispatcher when the work returns,
    /// so screens that follow-poll on completion do not depend on
    /// <see cref="IsBusy"/> flipping being observed.</summary>
    /// <returns>False if a call was already in flight or the line is taken.</returns>
    protected bool Busy(string what, Action work, Action? after = null)
    {
        // Checked before the line, so a second click while a call is in flight returns without
        // touching the line.
        if (IsBusy) return false;

        // Another screen holds the line or is waiting its turn.
        if (connection.LineBusyFor(this)) return false;

        IsBusy = true;
        var followUp = screenFault.Begin();
        Fault = screenFault.Text;
        var failed = false;

        // Read once, so the release below always matches the claim made here.
        var claimed = ClaimsLine;
        if (claimed) connection.ClaimLine(this);

        // failed is shared by both callbacks, so the follow-up learns whether the work threw.
        DeviceWork.Run(work,
            ex =>
            {
                failed = true;
                log.Error($"{what}: {ex.Message}");
                screenFault.Fail(followUp, $"{what}: {Explain(ex)}", log);
                Fault = screenFault.Text;
            },
            () =>
            {
                IsBusy = false;
                // Released before the follow-up runs, so a screen that
                // follow-polls on completion starts on a free line.
                if (claimed) connection.ReleaseLine(this);
                screenFault.RunFollowUp(failed, after);
            });
        return true;
    }

    // Turns a failure into text for the operator.
    protected static string Explain(Exception ex) => TalsaraDevice.ExplainFault(ex);

    [RelayCommand]
    private void ReadSettings()
    {
        // Assigned on the worker. It stays null when the read throws, which leaves every field as
        // it was.
        TalsaraSettings? s = null;
        Busy("read settings",
             () => s = Device().ReadSettings(),
             after: () => { if (s is not null) ApplySettings(s); });
    }

    protected void ApplySettings(TalsaraSettings s)
    {
        SettingsText = s.ToString();
        SettingsRead = true;
        NewAddress = s.ModbusAddress.ToString(CultureInfo.InvariantCulture);
        SaveOnResetOn = Flag(s.SaveOnResetConfig);
        SaveOnResetReported = Reported(s.SaveOnResetConfig);
        OutputOnRepowerOn = Flag(s.OutputSettingOnRepower);
        OutputOnRepowerReported = Reported(s.OutputSettingOnRepower);
        // Set before the hook, so an override already sees the new settings.
        LastSettings = s;
        AfterSettingsRead(s);
    }

    /// <summary>Runs after settings fields are updated (on the dispatcher).</summary>
    protected virtual void AfterSettingsRead(TalsaraSettings settings) { }

    /// <summary>Last read <see cref="TalsaraSettings"/>, for address/save-option writes.</summary>
    protected TalsaraSettings? LastSettings { get; private set; }

    /// <summary>True when all writes for this screen must share an open/close bracket.</summary>
    protected virtual bool UsesWriteGroup => false;

    /// <summary>Write <see cref="NewAddress"/>. On success the unit id follows
    /// the new address and the settings are read again from it.</summary>
    [RelayCommand]
    private void WriteAddress()
    {
        // 1..247 is the Modbus unicast address range. Bad input is rejected here, before anything
        // reaches the line.
        if (!int.TryParse(NewAddress, out int a) || a < 1 || a > 247)
        {
            Fault = "Modbus address must be 1..247";
            return;
        }
        // Kept only for the log line after the switch.
        int old = UnitId;
        Busy("write address",
             () =>
             {
                 var d = Device();
                 if (UsesWriteGroup)
                 {
                     // The using ends with this block, so the bracket closes before the work
                     // returns.
                     using var g = d.BeginWrites(LastSettings);
                     g.WriteModbusAddress(a);
                 }
                 else
                     d.WriteModbusAddress(a);
             },
             after: () =>
             {
                 // Only on success. Switching UnitId after a failed write would point the screen
                 // at an address the device never took.
                 if (!string.IsNullOrEmpty(Fault)) return;
                 UnitId = a;
                 log.Info($"TALSARA address {old} -> {a}; unit id switched");
                 // The follow-up runs after IsBusy is cleared and the line released, so Busy
                 // accepts this read.
                 ReadSettingsCommand.Execute(null);
             });
    }

    /// <summary>The <c>bool?</c> three-state the two boxes take, from
    /// whatever the field answered: unknown, off, or on.</summary>
    protected static bool? Flag(int value) => value switch
    {
        1    => true,
        0    => false,
        _    => null,
    };

    /// <summary>
    /// What to show under a box whose value is not one of the two documented
    /// codes. Empty otherwise — the tick box already says whether it is set.
    /// </summary>
    protected static string Reported(int value) => value is 0 or 1
        ? ""
        : $"Device reports {value.ToString(CultureInfo.InvariantCulture)}.";

    /// <summary>
    /// Write both save options from the two boxes. The inverse of
    /// <see cref="ApplySettings"/>.
    /// </summary>
    [RelayCommand]
    private void WriteSaveOptions()
    {
        // An unknown code leaves a box null. Refusing here keeps such a value from being written
        // back as 0.
        if (SaveOnResetOn is not bool save || OutputOnRepowerOn is not bool repower)
        {
            Fault = "Tick or clear both boxes before writing.";
            return;
        }
        // The same codes Flag maps back: 1 is on, 0 is off.
        int s = save ? 1 : 0, r = repower ? 1 : 0;
        Busy("write save options",
             () =>
             {
                 var d = Device();
                 if (UsesWriteGroup)
                 {
                     // Both writes share one bracket, closed when this block ends.
                     using var g = d.BeginWrites(LastSettings);
                     g.WriteP1(129, s);
                     g.WriteP1(130, r);
                 }
                 else
                 {
                     d.WriteP1(129, s);
                     d.WriteP1(130, r);
                 }
             },
             after: () =>
                        // Read back rather than trust the write: the box
                        // should run from what the device now says, so a
                        // rejected write shows as a tick that snapped back.
                        ReadSettingsCommand.Execute(null));
    }
}
