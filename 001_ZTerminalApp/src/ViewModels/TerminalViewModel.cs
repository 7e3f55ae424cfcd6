/*
 * Presents the terminal's receive view and send controls as a WPF view model over whatever
 * TerminalSession the connection currently holds. Received and sent chunks come in from the
 * session's threads and are handed to the UI thread by Dispatch. There they are stored in a
 * bounded ReceivedBuffer, appended to the Received rows and, if a capture is open, written to a
 * file. Sending builds a SendPlan from a text box or a frame-list file, adds line mode, line end,
 * timing and frame settings, and hands it to the session; the same button stops a running send. A
 * chosen file is read in the background after a debounce timer fires, and a version counter
 * discards any result that a later change has superseded. Flags such as applyingFileRead,
 * adjustingForms and syncingLines stop property-change handlers from feeding back into themselves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using ZTerminal.Lorvotro;
using ZTerminal.Terminal;

namespace ZTerminal.App.ViewModels
{
    /// <summary>
    /// The terminal: the received view (Hex / Text switches), the Send 1 /
    /// Send 2 boxes (with their line mode and history), a file to send, and
    /// capturing the received to a file. Driven by whatever TerminalSession
    /// the Connection page has open.
    /// </summary>
    public partial class TerminalViewModel : ObservableObject
    {
        /// <summary>Lines kept in the received view; older ones fall off the top.</summary>
        public const int MaxReceivedLines = 3000;

        /// <summary>
        /// Source of the active session, the link list and the send settings; its events drive
        /// CanSend, the control lines and the status text.
        /// </summary>
        private readonly ConnectionViewModel connection;
        private readonly SessionLog log;
        /// <summary>
        /// Keeps the received chunks apart from their display, so Redraw can rebuild the view when
        /// the Hex, Text or timestamp switches change; it is given the same MaxReceivedLines cap as
        /// the view.
        /// </summary>
        private readonly ReceivedBuffer buffer = new ReceivedBuffer(MaxReceivedLines);
        private readonly SendHistory send1History = new SendHistory();
        private readonly SendHistory send2History = new SendHistory();
        /// <summary>
        /// The session whose events are subscribed; it is replaced only through OnSessionChanged,
        /// which moves the handlers over.
        /// </summary>
        private TerminalSession? session;
        /// <summary>
        /// Set while FormChanged flips the other Hex/Text switch, so the handler that this flip
        /// triggers returns at once instead of redrawing a second time.
        /// </summary>
        private bool adjustingForms;
        /// <summary>
        /// The open capture file, or null when not capturing; AddChunk writes each displayed chunk
        /// to it and drops it on the first failed write.
        /// </summary>
        private TerminalCapture? capture;

        [ObservableProperty] private string send1Text = "";
        [ObservableProperty] private string send2Text = "";
        [ObservableProperty] private LineMode send1Mode;
        [ObservableProperty] private LineMode send2Mode;
        [ObservableProperty] private bool periodic;
        [ObservableProperty] private int periodMs = 10_000;
        /// <summary>
        /// Rounds completed, copied from the session when a send finishes and reset to 0 when the
        /// session changes.
        /// </summary>
        [ObservableProperty] private int counter;
        [ObservableProperty] private bool isSending;

        [ObservableProperty] private string filePath = "";
        [ObservableProperty] private LineMode fileMode;
        /// <summary>
        /// Index into LineEndNames for file sends; it is clamped into range when a plan is built,
        /// so -1 (no selection) becomes 0.
        /// </summary>
        [ObservableProperty] private int fileLineEndIndex;
        /// <summary>The file's summary line: its format, shape and frame count.</summary>
        [ObservableProperty] private string fileSummary = "";
        [ObservableProperty] private bool fileSummaryIsProblem;
        /// <summary>The preview snapshot says what was chosen, which drives these pickers.</summary>
        public ObservableCollection<string> FileSheets { get; private set; }
        public ObservableCollection<string> FileColumns { get; private set; }
        [ObservableProperty] private bool fileIsSpreadsheet;
        /// <summary>
        /// ApplyFileRead sets -1 when the file is not a spreadsheet or could not be read;
        /// ChosenSheet turns any negative value into sheet 0.
        /// </summary>
        [ObservableProperty] private int fileSheetIndex = -1;
        /// <summary>
        /// 0 is the Auto entry; any other value is a real column index plus one, because
        /// FileColumns always starts with AutoColumnName.
        /// </summary>
        [ObservableProperty] private int fileColumnIndex;
        /// <summary>Named for what it picks. Column numbers are ambiguous (0 or 1 based).</summary>
        public const string AutoColumnName = "Auto (J, else most hex)";
        /// <summary>The file's read, as one row per frame: number and data.</summary>
        public ObservableCollection<FrameListEntry> FilePreview { get; private set; }

        /// <summary>
        /// One-shot debounce: its Tick stops it before starting the read, and ScheduleFileRead
        /// restarts it, so only the last of a burst of changes actually reads the file.
        /// </summary>
        private readonly DispatcherTimer fileReadTimer;
        /// <summary>
        /// Bumped by every read started and by every file send; a read result is applied only if
        /// the version it captured is still the current one.
        /// </summary>
        private int fileReadVersion;
        /// <summary>
        /// True while ApplyFileRead or OnFilePathChanged sets the pickers, so those assignments do
        /// not schedule yet another read.
        /// </summary>
        private bool applyingFileRead;

        /// <summary>
        /// Reads the file shortly after a control settles, off the UI thread
        /// (a big workbook is slow), and discards a read that a later change
        /// has already superseded.
        /// </summary>
        private void ScheduleFileRead(int delayMs)
        {
            // Stopping first resets the countdown, so a 50 ms request that follows a 500 ms one
            // replaces it rather than adding a second read.
            fileReadTimer.Stop();
            fileReadTimer.Interval = TimeSpan.FromMilliseconds(delayMs);
            fileReadTimer.Start();
        }

        /// <summary>The workbook's own sheet index, 0 when not a spreadsheet or nothing is chosen.</summary>
        private int ChosenSheet => Math.Max(0, FileSheetIndex);

        /// <summary>-1 decides (section header / J / most hex), else the only column.</summary>
        private int ChosenColumn => FileColumnIndex > 0 ? FileColumnIndex - 1 : -1;

        private void StartFileRead()
        {
            // Path, sheet and column are copied now, so the background read uses this moment's
            // values even if the pickers change meanwhile.
            var path = FilePath;
            var sheet = ChosenSheet;
            var column = ChosenColumn;
            var version = ++fileReadVersion;
            // An empty path is applied at once on the UI thread: the pickers are cleared and the
            // summary is left empty and not flagged as a problem.
            if (string.IsNullOrWhiteSpace(path))
            {
                ApplyFileRead(version, null, null, path);
                return;
            }
            // The continuation may run off the UI thread; Result is read only when the task did
            // not fault, and the outcome goes back through Dispatch.
            Task.Run(() => FrameListFile.Read(path, sheet, column)).ContinueWith(t =>
            {
                var error = t.IsFaulted ? t.Exception!.GetBaseException() : null;
                var read = t.IsFaulted ? null : t.Result;
                Dispatch(() => ApplyFileRead(version, read, error, path));
            });
        }

        private void ApplyFileRead(int version, FrameListResult? read, Exception? error, string path)
        {
            // A stale result is dropped. For example, with reads started as versions 4 and 5, if 4
            // finishes last it finds fileReadVersion at 5 and returns.
            if (version != fileReadVersion) return;
            applyingFileRead = true;
            try
            {
                FilePreview.Clear();
                // No result means either no path or a failed read; the pickers fall back to Auto
                // alone, and an error is shown only when a path was given.
                if (read == null)
                {
                    FileSheets.Clear();
                    SetItems(FileColumns, new[] { AutoColumnName });
                    FileSheetIndex = -1;
                    FileColumnIndex = 0;
                    FileIsSpreadsheet = false;
                    FileSummary = string.IsNullOrWhiteSpace(path)
                        ? "" : "Cannot read the file: " + (error?.Message ?? "unknown error");
                    FileSummaryIsProblem = !string.IsNullOrWhiteSpace(path);
                    return;
                }

                var sheetNames = new List<string>();
                for (var s = 0; s < read.SheetNames.Count; s++) sheetNames.Add(read.SheetDisplayName(s));
                SetItems(FileSheets, sheetNames);

                var columns = new List<string> { AutoColumnName };
                // Offers enough columns to include the one the read picked. With ColumnCount 3 and
                // ColumnUsed 5, the list holds Auto plus six names, so index 6 selects column 5.
                var first = Math.Max(read.ColumnCount, read.ColumnUsed + 1);
                for (var c = 0; c < first; c++) columns.Add(FrameListResult.ColumnName(c));
                SetItems(FileColumns, columns);

                FileIsSpreadsheet = read.IsSpreadsheet;
                // These assignments would normally schedule a new read; applyingFileRead keeps
                // them from doing so.
                FileSheetIndex = read.IsSpreadsheet ? read.SheetUsed : -1;
                FileColumnIndex = read.ColumnAuto ? 0 : read.ColumnUsed + 1;

                foreach (var entry in read.Entries) FilePreview.Add(entry);

                FileSummary = read.Summary;
                // A read with no frames is flagged as a problem even when it reports no problems.
                FileSummaryIsProblem = read.Problems.Count > 0 || read.Frames.Count == 0;
            }
            finally { applyingFileRead = false; }
        }

        private static void SetItems(ObservableCollection<string> target, IList<string> items)
        {
            // Leaves the collection untouched when it already holds the same items in the same
            // order, so an unchanged list raises no Clear or Add notifications; any difference
            // replaces it whole.
            var same = target.Count == items.Count;
            for (int i = 0; same && i < items.Count; i++) same = target[i] == items[i];
            if (same) return;
            target.Clear();
            foreach (var item in items) target.Add(item);
        }
        [ObservableProperty] private bool showHex = true;
        [ObservableProperty] private bool showText = true;
        [ObservableProperty] private bool showTimestamps = true;
        [ObservableProperty] private bool showSent;
        [ObservableProperty] private bool isCapturing;
        [ObservableProperty] private string captureStatus = "";
        [ObservableProperty] private long bytesReceived;
        [ObservableProperty] private int chunksReceived;
        [ObservableProperty] private string status = "Connect to send and receive.";
        [ObservableProperty] private string fault = "";
        /// <summary>The index into FrameNames: 0 = Raw, 1 = LORVOTRO wM‑Bus Tx / RF_SEND_DATA.</summary>
        [ObservableProperty] private int frameIndex;
        [ObservableProperty] private int lorvotroTxModeIndex = 1;
        /// <summary>
        /// FrameSummary and SendOrStop both turn this index into dBm as index minus one.
        /// </summary>
        [ObservableProperty] private int lorvotroTxPowerIndex = 11; // 10 dBm (the Tx power combo: -1..13)
        [ObservableProperty] private int send1LineEndIndex;
        [ObservableProperty] private int send2LineEndIndex;
        [ObservableProperty] private int gapMs = 50;

        // RTS / DTR
        [ObservableProperty] private bool rts;
        [ObservableProperty] private bool dtr;
        /// <summary>
        /// Set while SyncLines copies the port's levels into Rts and Dtr, so ApplyLine does not
        /// write those same values back to the port.
        /// </summary>
        private bool syncingLines;

        public TerminalViewModel(ConnectionViewModel connection, SessionLog? log)
        {
            this.connection = connection ?? throw new ArgumentNullException(nameof(connection));
            // Without a shared log a private one is made, so logging and SaveLog still work.
            this.log = log ?? new SessionLog();
            Received = new ObservableCollection<TextRow>();
            ReceivedFinder = new LineFinder(Received);
            Modes = new[] { LineMode.Auto, LineMode.Hex, LineMode.Text };
            FrameNames = new[] { "Raw", "LORVOTRO wM-Bus Tx" };
            LorvotroTxModeNames = LorvotroWmBus.TxModeNames;
            LineEndNames = SendPlan.LineEndNames;
            var lorvotroPowers = new List<string>();
            // Builds fifteen entries, -1 dBm through 13 dBm; an entry's index minus one is the
            // power value sent.
            for (var dbm = -1; dbm <= 13; dbm++)
                lorvotroPowers.Add(dbm.ToString(CultureInfo.InvariantCulture) + " dBm");
            LorvotroTxPowerNames = lorvotroPowers;
            FilePreview = new ObservableCollection<FrameListEntry>();
            FileSheets = new ObservableCollection<string>();
            FileColumns = new ObservableCollection<string> { AutoColumnName };
            fileReadTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            // Stopping inside Tick makes the timer fire once per schedule.
            fileReadTimer.Tick += (_, __) => { fileReadTimer.Stop(); StartFileRead(); };

            connection.SessionChanged += OnSessionChanged;
            // CanSend is computed from the connection, so its change has to be announced by hand
            // whenever the line use, the link or the session changes.
            connection.LineUseChanged += () => OnPropertyChanged(nameof(CanSend));
            connection.LinkStateChanged += linked =>
            {
                OnPropertyChanged(nameof(CanSend));
                // The control lines are re-read here because their availability follows the link.
                SyncLines();
                Status = linked ? "Connected. Lines with 0x are sent as hex, others as text." : "Connect to send and receive.";
            };
        }

        public ObservableCollection<TextRow> Received { get; private set; }

        /// <summary>
        /// The received view's search box: the next/previous match, row by row.
        /// </summary>
        public LineFinder ReceivedFinder { get; private set; }

        public IList<LineMode> Modes { get; private set; }

        public IList<string> FrameNames { get; private set; }

        public IList<string> LorvotroTxModeNames { get; private set; }

        public IList<string> LorvotroTxPowerNames { get; private set; }

        public IList<string> LineEndNames { get; private set; }

        /// <summary>The RS-232 control lines, present only when the link is exactly one serial port.</summary>
        private IControlLines? ControlLines =>
            connection.Links.Count == 1 ? connection.Link as IControlLines : null;

        /// <summary>
        /// False whenever ControlLines is null, and that includes any connection with more than one
        /// link.
        /// </summary>
        public bool CanSetRts => ControlLines?.CanSetRts == true;

        public bool CanSetDtr => ControlLines?.CanSetDtr == true;

        /// <summary>Take the true levels from the port, at connect and on link changes.</summary>
        private void SyncLines()
        {
            var c = ControlLines;
            syncingLines = true;
            try
            {
                // A line that cannot be set shows as off, whatever level the port reports.
                Rts = c?.CanSetRts == true && c.Rts;
                Dtr = c?.CanSetDtr == true && c.Dtr;
            }
            finally { syncingLines = false; }
            // Availability is announced again on every sync, since a new link can add or remove
            // settable lines.
            OnPropertyChanged(nameof(CanSetRts));
            OnPropertyChanged(nameof(CanSetDtr));
        }

        private void ApplyLine(string name, bool value)
        {
            // Ignores changes that SyncLines made from the port's own levels.
            if (syncingLines) return;
            var c = ControlLines;
            var rts = name == "RTS";
            try
            {
                // A missing or unsettable line is treated as a failure; the catch below shows it
                // as Fault and resets the checkbox.
                if (c == null || !(rts ? c.CanSetRts : c.CanSetDtr)) throw new InvalidOperationException(name + " cannot be set on this link");
                if (rts) c.Rts = value; else c.Dtr = value;
                // The level is read back to confirm the write; a mismatch resyncs the checkbox to
                // the real level.
                var read = rts ? c.Rts : c.Dtr;
                log.Info(name + " " + OnOff(value) + " (read back " + OnOff(read) + ")");
                if (read != value) SyncLines(); // the driver/OS refused
            }
            catch (Exception ex)
            {
                Fault = name + ": " + ex.Message;
                log.Warning(name + " not set: " + ex.Message);
                // After a failed set, this puts the checkbox back to the port's actual level.
                SyncLines();
            }
        }

        private static string OnOff(bool v) => v ? "on" : "off";

        /// <summary>
        /// False while not linked, during an upload or while the line is busy; SendOrStop checks
        /// this only when no send is running, so Stop still works.
        /// </summary>
        public bool CanSend => connection.IsLinked && !connection.IsUploading && !connection.IsLineBusy;

        /// <summary>The send histories, newest first.</summary>
        public IList<string> Send1History => send1History.Items;

        public IList<string> Send2History => send2History.Items;

        public bool CanUseSend1History => send1History.Items.Count > 0 && !IsSending;

        public bool CanUseSend2History => send2History.Items.Count > 0 && !IsSending;

        /// <summary>Raised when a history gains an entry, so the caller can persist it.</summary>
        public event Action<int>? HistoryChanged;

        /// <summary>
        /// Box 2 loads the second history; any other number loads the first.
        /// </summary>
        public void LoadHistory(int box, IEnumerable<string> newestFirst)
        {
            (box == 2 ? send2History : send1History).Load(newestFirst);
            OnHistoryPropertiesChanged(box);
        }

        public void UseHistory(int box, string? text)
        {
            // Ignored during a send, so the text boxes do not change while it runs.
            if (IsSending || text == null) return;
            if (box == 2) Send2Text = text; else Send1Text = text;
        }

        private void RecordHistory(int box, string text)
        {
            // When the history reports nothing added, no property notification and no
            // HistoryChanged event go out.
            var added = (box == 2 ? send2History : send1History).Add(text);
            if (!added) return;
            OnHistoryPropertiesChanged(box);
            // The box number tells the listener which history to persist.
            HistoryChanged?.Invoke(box);
        }

        private void OnHistoryPropertiesChanged(int box)
        {
            OnPropertyChanged(box == 2 ? nameof(Send2History) : nameof(Send1History));
            OnPropertyChanged(box == 2 ? nameof(CanUseSend2History) : nameof(CanUseSend1History));
        }

        public string Send1ButtonText => IsSending ? "Stop" : "Send 1";

        public string Send2ButtonText => IsSending ? "Stop" : "Send 2";

        public string SendFileButtonText => IsSending ? "Stop" : "Send";

        public string CaptureButtonText => IsCapturing ? "Stop capture" : "Capture…";

        public bool IsLorvotroFrame => FrameIndex == 1;

        public bool CanEditFrame => !IsSending;

        public bool CanEditLorvotroTx => IsLorvotroFrame && !IsSending;

        /// <summary>Mentions the settings the chosen frame uses.</summary>
        public string FrameSummary =>
            SendPlan.FrameSummary(IsLorvotroFrame, LorvotroTxModeIndex, -1 + Math.Max(0, LorvotroTxPowerIndex));

        partial void OnFrameIndexChanged(int value)
        {
            OnPropertyChanged(nameof(IsLorvotroFrame));
            OnPropertyChanged(nameof(CanEditLorvotroTx));
            OnPropertyChanged(nameof(FrameSummary));
        }

        partial void OnLorvotroTxModeIndexChanged(int value) => OnPropertyChanged(nameof(FrameSummary));

        /// <summary>
        /// FrameSummary depends on this index: it shows the index minus one as dBm, so 11 gives 10
        /// dBm, and a negative index is taken as 0, giving -1 dBm.
        /// </summary>
        partial void OnLorvotroTxPowerIndexChanged(int value) => OnPropertyChanged(nameof(FrameSummary));

        /// <summary>
        /// Every label and enabled state that depends on IsSending is a computed property, so each
        /// one is announced here.
        /// </summary>
        partial void OnIsSendingChanged(bool value)
        {
            OnPropertyChanged(nameof(Send1ButtonText));
            OnPropertyChanged(nameof(Send2ButtonText));
            OnPropertyChanged(nameof(SendFileButtonText));
            OnPropertyChanged(nameof(CanEditFrame));
            OnPropertyChanged(nameof(CanEditLorvotroTx));
            OnPropertyChanged(nameof(CanUseSend1History));
            OnPropertyChanged(nameof(CanUseSend2History));
        }

        partial void OnRtsChanged(bool value) => ApplyLine("RTS", value);

        partial void OnDtrChanged(bool value) => ApplyLine("DTR", value);

        partial void OnFilePathChanged(string value)
        {
            // A new file starts its pickers again, then is read after a
            // moment (off the UI thread).
            applyingFileRead = true;
            // The flag keeps these two resets from each scheduling a 50 ms read that would cut the
            // 500 ms wait short.
            try { FileSheetIndex = 0; FileColumnIndex = 0; }
            finally { applyingFileRead = false; }
            ScheduleFileRead(500);
        }

        partial void OnFileSheetIndexChanged(int value)
        {
            // Negative values do not start a read.
            if (!applyingFileRead && value >= 0) ScheduleFileRead(50);
        }

        partial void OnFileColumnIndexChanged(int value)
        {
            if (!applyingFileRead && value >= 0) ScheduleFileRead(50);
        }

        partial void OnShowHexChanged(bool value) =>
            FormChanged(value, ShowText, v => ShowText = v);

        partial void OnShowTextChanged(bool value) =>
            FormChanged(value, ShowHex, v => ShowHex = v);

        partial void OnShowTimestampsChanged(bool value) => Redraw();

        partial void OnIsCapturingChanged(bool value) => OnPropertyChanged(nameof(CaptureButtonText));

        /// <summary>
        /// The rule kept from the terminal: at least one of Hex / Text must be
        /// on. Switching either off switches the other on, which in turn turns
        /// this one off, so a normal change settles at one pass and ignores the
        /// re-entrant calls it triggers.
        /// </summary>
        private void FormChanged(bool changedShown, bool otherShown, Action<bool> setOther)
        {
            // Returns from the call that setOther below triggers, so only the outer call redraws.
            if (adjustingForms) return;
            var fixedOther = ReceivedFormat.OtherFormShown(changedShown, otherShown);
            if (fixedOther != otherShown)
            {
                adjustingForms = true;
                try { setOther(fixedOther); }
                finally { adjustingForms = false; }
            }
            // Redraws every time, even when the other switch was left alone.
            Redraw();
        }

        private void Redraw()
        {
            // Rebuilds every row from the buffer, so a switch change also reformats lines already
            // shown.
            Received.Clear();
            foreach (var line in buffer.Lines(ShowHex, ShowText, ShowTimestamps))
                Received.Add(new TextRow(line));
        }

        private void OnSessionChanged(TerminalSession? s)
        {
            // The old session is unhooked first, so its later events no longer reach this view.
            if (session != null)
            {
                session.Received -= OnReceived;
                session.Sent -= OnSent;
                session.SendFinished -= OnSendFinished;
            }
            session = s;
            if (session != null)
            {
                session.Received += OnReceived;
                session.Sent += OnSent;
                session.SendFinished += OnSendFinished;
            }
            // A new or missing session starts idle with a zero counter; a send from the previous
            // session is no longer tracked.
            IsSending = false;
            Counter = 0;
            OnPropertyChanged(nameof(CanSend));
            SyncLines();
        }

        [RelayCommand]
        private void Send1() => SendOrStop(1, Send1Text, Send1Mode, Send1LineEndIndex, false);

        [RelayCommand]
        private void Send2() => SendOrStop(2, Send2Text, Send2Mode, Send2LineEndIndex, false);

        /// <summary>
        /// Box 0 marks a file send: no text is used and nothing is added to a history.
        /// </summary>
        [RelayCommand]
        private void SendFile() => SendOrStop(0, null!, FileMode, FileLineEndIndex, true);

        private void SendOrStop(int box, string text, LineMode mode, int lineEndIndex, bool fromFile)
        {
            Fault = "";
            // Fault is cleared first, so each click shows only its own error.
            if (session == null) { Fault = "Not connected."; return; }
            // While a send runs, each of the three send buttons acts as Stop.
            if (IsSending) { session.Stop(); return; }
            if (!CanSend) return;

            SendPlan plan;
            try
            {
                // Building the plan, settling the preview and starting the send share one try, so
                // any exception here is shown as Fault and nothing is marked as sending.
                plan = fromFile
                    ? SendPlan.FromFile(FilePath, ChosenSheet, ChosenColumn)
                    : SendPlan.FromText(text);
                if (fromFile)
                {
                    // Clicking Send before the pickers' last reading finished
                    // would send the wrong thing; the read it is sending is settled here.
                    fileReadTimer.Stop();
                    // Bumping the version also makes any read still in flight be discarded when it
                    // returns, while the plan's own report is applied at once.
                    var version = ++fileReadVersion;
                    ApplyFileRead(version, plan.FileReport, null, FilePath);
                }
                plan.Mode = mode;
                // Clamps the picker index into LineEndNames: -1 becomes 0, and anything past the
                // end becomes the last entry.
                plan.LineEnd = (LineEnd)System.Math.Max(0, System.Math.Min(SendPlan.LineEndNames.Length - 1, lineEndIndex));
                plan.Periodic = Periodic;
                plan.PeriodMs = PeriodMs;
                plan.LineDelayMs = GapMs;
                plan.SocketDelayMs = connection.SendDelayMs;
                plan.Differentiate = connection.Differentiate;
                plan.Frame = IsLorvotroFrame ? SendFrame.LorvotroWmBusTx : SendFrame.Raw;
                // The mode index is clamped into TxModeCodes the same way before its code is
                // looked up.
                plan.LorvotroTxMode = LorvotroWmBus.TxModeCodes[Math.Max(0, Math.Min(LorvotroWmBus.TxModeCodes.Length - 1, LorvotroTxModeIndex))];
                // Same mapping as FrameSummary: index 11 gives 10 dBm.
                plan.LorvotroTxPowerDbm = -1 + Math.Max(0, LorvotroTxPowerIndex);
                session.Send(plan);
            }
            catch (Exception ex)
            {
                Fault = ex.Message;
                log.Warning("send refused: " + ex.Message);
                return;
            }
            // History is recorded only after the session accepted the send, and only for the two
            // text boxes.
            if (!fromFile) RecordHistory(box, text);
            IsSending = true;
            // For example, a periodic send of 3 lines every 10000 ms over 2 links reads "Sending
            // every 10000 ms · 3 line(s) × 2 sockets".
            Status = (Periodic ? "Sending every " + PeriodMs + " ms" : "Sending")
                + " · " + plan.Lines.Count + " line(s)"
                + (connection.Links.Count > 1 ? " × " + connection.Links.Count + " sockets" : "")
                + (IsLorvotroFrame ? " · LORVOTRO wM-Bus Tx" : "");
        }

        private void OnSendFinished()
        {
            // Completion is reported from the session's side, so the state change goes through
            // Dispatch.
            Dispatch(() =>
            {
                IsSending = false;
                // If the session is gone by now, the last known counter is kept.
                Counter = session?.Counter ?? Counter;
                Status = "Sent " + Counter + " round(s).";
            });
        }

        private void OnReceived(ReceivedChunk chunk)
        {
            Dispatch(() =>
            {
                // The byte and chunk totals count every received chunk, whatever the view shows.
                BytesReceived += chunk.Data.Length;
                ChunksReceived++;
                AddChunk(chunk);
            });
        }

        private void OnSent(ReceivedChunk chunk)
        {
            Dispatch(() =>
            {
                // Sent chunks reach the view, the buffer and the capture only while Show sent is
                // on; the switch is read when the dispatched action runs.
                if (!ShowSent) return;
                AddChunk(chunk);
            });
        }

        private void AddChunk(ReceivedChunk chunk)
        {
            // The multi-link flag is computed once and passed alike to the buffer, the row
            // formatter and the capture.
            var many = connection.Links.Count > 1;
            buffer.Add(chunk, many);
            // Only the new row is formatted, with no full redraw, and the oldest rows are dropped
            // once the count passes MaxReceivedLines.
            Received.Add(new TextRow(ReceivedFormat.Line(chunk, many, ShowHex, ShowText, ShowTimestamps)));
            while (Received.Count > MaxReceivedLines) Received.RemoveAt(0);

            if (capture == null) return;
            // Write returning false means the write failed, and Error holds the reason.
            if (capture.Write(chunk, many))
            {
                CaptureStatus = "Capturing to " + capture.Path + " · " + capture.LinesWritten + " line(s)";
                return;
            }
            // The disk said no: stop here with the reason shown, rather than
            // keep writing into nothing until someone happens to look.
            var error = capture.Error!;
            var written = capture.LinesWritten;
            var path = capture.Path;
            capture.Dispose();
            capture = null;
            IsCapturing = false;
            CaptureStatus = "Capture stopped after " + written + " line(s) - " + error;
            Fault = "Capture stopped: " + error;
            log.Warning("capture stopped, write failed after " + written + " line(s) in " + path + ": " + error);
        }

        [RelayCommand]
        private void ClearReceived()
        {
            // The buffer is cleared as well, or the next Redraw would bring the old lines back.
            buffer.Clear();
            Received.Clear();
            BytesReceived = 0;
            ChunksReceived = 0;
        }

        [RelayCommand]
        private void Capture()
        {
            Fault = "";
            // The command toggles: when a capture is open it stops that capture instead of asking
            // for a file.
            if (capture != null) { StopCapture(); return; }
            var dialog = new SaveFileDialog
            {
                Title = "Capture Received to a file (appends)",
                Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
                FileName = "zterminal-capture-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt",
                OverwritePrompt = false, // an existing file is appended to, not overwritten
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                // If Open throws, capture stays null and the capture button stays in its start
                // state.
                capture = TerminalCapture.Open(dialog.FileName);
            }
            catch (Exception ex)
            {
                Fault = "Could not capture: " + ex.Message;
                log.Warning("capture not started: " + ex.Message);
                return;
            }
            IsCapturing = true;
            CaptureStatus = "Capturing to " + capture.Path + " · 0 line(s)";
            log.Info("capture started: " + capture.Path + " (appends; sent lines only while Show sent is on)");
        }

        private void StopCapture()
        {
            // Called only with a capture open; the count and path are read before Dispose.
            var written = capture!.LinesWritten;
            var path = capture.Path;
            capture.Dispose();
            capture = null;
            IsCapturing = false;
            CaptureStatus = "Captured " + written + " line(s) to " + path;
            log.Info("capture stopped: " + written + " line(s) in " + path);
        }

        [RelayCommand]
        private void BrowseFile()
        {
            var dialog = new OpenFileDialog { Filter = "Frame lists (*.txt;*.csv;*.xls;*.xlsx;*.xlsm)|*.txt;*.csv;*.xls;*.xlsx;*.xlsm|All files (*.*)|*.*" };
            if (dialog.ShowDialog() == true)
            {
                // Read soon, also when the same file was picked again.
                FilePath = dialog.FileName;
                // Setting FilePath to the same name raises no change, so the read is scheduled
                // here as well; for a new name, this 50 ms request replaces the 500 ms one.
                ScheduleFileRead(50);
            }
        }

        [RelayCommand]
        private void SaveLog()
        {
            var dialog = new SaveFileDialog
            {
                Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
                FileName = "zterminal-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt",
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                // Overwrites the chosen file with the whole log text; on failure the error is
                // shown as Fault and the status is left unchanged.
                File.WriteAllText(dialog.FileName, log.ToText());
                Status = "Log saved to " + dialog.FileName;
            }
            catch (Exception ex) { Fault = "Could not save: " + ex.Message; }
        }

        /// <summary>Socket callbacks arrive on pool threads; touch the UI one at a time.</summary>
        private static void Dispatch(Action action)
        {
            var dispatcher = Application.Current;
            // Runs the action inline when there is no Application or when already on the UI
            // thread; otherwise it is queued asynchronously, and BeginInvoke keeps calls of equal
            // priority in order.
            if (dispatcher == null || dispatcher.Dispatcher.CheckAccess()) action();
            else dispatcher.Dispatcher.BeginInvoke(action);
        }
    }
}
