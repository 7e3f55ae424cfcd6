/*
 * Drives firmware updates of a device on the shared serial link, starting from a chosen .bin file.
 * ChooseImage loads and checks the file, and Detect or KnowDevice fill a per-unit table of what
 * each device reported; Refresh compares the file with the selected unit and recomputes the match
 * flags. Start probes the unit and routes it to a refusal, a recovery offer, or a device-specific
 * read (StartTalsara or StartOblero) that picks an A/B or a legacy upload. An OBLERO upload can
 * wait for user confirmation, and a recovery must be started by hand. Device traffic runs inside
 * DeviceWork.Run, and UI state changes in its final delegate; the CanStart, CanDetect and
 * CanStartRecovery flags are raised again whenever any of their inputs changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using ZTerminal.App.Services;
using ZTerminal.Bootloader;
using ZTerminal.Talsara;
using ZTerminal.Oblero;
using ZTerminal.Modbus;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Threading;

namespace ZTerminal.App.ViewModels
{
	public partial class FirmwareViewModel : ObservableObject
	{
		/// <summary>
		/// Supplies the link state, the line-use flags, the Modbus masters, the legacy link and the
		/// OBLERO generation cache used by every device operation here.
		/// </summary>
		private readonly ConnectionViewModel connection;
		private readonly SessionLog log;
		private FirmwareImage image;
		/// <summary>
		/// Keyed by Modbus unit id, and a new entry for the same unit replaces the old one. It is
		/// filled by KnowDevice, Detect, AfterRead and AfterReadTalsara, and cleared on link loss
		/// and after every upload.
		/// </summary>
		private readonly Dictionary<int, FirmwareDevice> known = new Dictionary<int, FirmwareDevice>();
		/// <summary>
		/// Refresh passes each mismatch text through this, so the same mismatch is not written to
		/// the log on every refresh.
		/// </summary>
		private readonly OnChangeOnly mismatchLog = new OnChangeOnly();
		/// <summary>
		/// Set by RunLegacy so that OnPhase, which runs later through DeviceWork.Dispatch, maps
		/// phase names to the step list of the running method.
		/// </summary>
		private UploadMethod runningMethod;
		private readonly DispatcherTimer countdown;
		/// <summary>
		/// An index into Steps whose Detail shows the countdown; -1 means no countdown is running.
		/// ShowCountdown and StopCountdown both check the range before touching Steps.
		/// </summary>
		private int countdownStep = -1;
		private DateTime countdownEnd;
		private string countdownText = "";
		[ObservableProperty] private string imageText = "No file chosen.";
		[ObservableProperty] private string imageProblems = "";
		[ObservableProperty] private string purposeText = "";
		[ObservableProperty] private string detailText = "";
		[ObservableProperty] private string purposeTip = "";
		[ObservableProperty] private string knownText = "not read yet";
		[ObservableProperty] private bool needsDetect = true;
		[ObservableProperty] private bool isDetecting;
		[ObservableProperty] private string matchText = "";
		[ObservableProperty] private bool matchIsGood;
		[ObservableProperty] private bool matchIsBad;
		[ObservableProperty] private string resultText = "";
		[ObservableProperty] private string fault = "";
		[ObservableProperty] private string quietText = "";
		[ObservableProperty] private bool recoveryPending;
		/// <summary>
		/// Saved by AskRecovery and used by StartRecovery. DropRecovery clears only RecoveryPending
		/// and recoveryImage, and StartRecovery refuses to run while recoveryImage is null.
		/// </summary>
		private FirmwareImage recoveryImage;
		private FirmwareTarget recoveryTarget;
		private byte recoveryUnit;

		public FirmwareViewModel(ConnectionViewModel connection, SessionLog log)
		{
			// The connection is required, but a missing log is replaced by a fresh SessionLog, so
			// every later log call can skip a null check.
			this.connection = connection ?? throw new ArgumentNullException("connection");
			this.log = log ?? new SessionLog();
			this.Steps = new ObservableCollection<StepViewModel>();
			// A 250 ms tick keeps the displayed seconds within a quarter second of the real time
			// left.
			this.countdown = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
			this.countdown.Tick += delegate { ShowCountdown(); };
			// On link loss, everything read from devices is forgotten and any recovery offer or
			// pending confirmation is withdrawn. The mismatch log is reset so the same mismatch is
			// logged again after reconnecting.
			connection.LinkStateChanged += delegate (bool linked)
			{
				if (!linked)
				{
					this.known.Clear();
					DropRecovery();
					DropPending();
					this.mismatchLog.Reset();
					this.Refresh();
				}
				// The Can* properties are computed and have no backing fields, so bindings only
				// update when their names are raised explicitly. This happens on every link
				// change, not only on loss.
				this.OnPropertyChanged("CanStart");
				this.OnPropertyChanged("CanDetect");
				this.OnPropertyChanged("CanStartRecovery");
			};
			connection.TerminalSendingChanged += delegate
			{
				this.OnPropertyChanged("CanStart");
				this.OnPropertyChanged("CanDetect");
				this.OnPropertyChanged("CanStartRecovery");
			};
			connection.LineUseChanged += delegate
			{
				this.OnPropertyChanged("CanStart");
				this.OnPropertyChanged("CanDetect");
				this.OnPropertyChanged("CanStartRecovery");
			};
		}

		public ObservableCollection<StepViewModel> Steps { get; private set; }
		[ObservableProperty] private string deviceLine = "";
		[ObservableProperty] private string infoText = "";
		[ObservableProperty] private bool confirmPending;
		/// <summary>
		/// Saved by AfterRead for an OBLERO upload that may wait for confirmation. RunPending needs
		/// both pendingDecision and pendingImage, so clearing those two, as DropPending does,
		/// cancels the upload.
		/// </summary>
		private ObleroUploadDecision pendingDecision;
		private FirmwareImage pendingImage;
		private UploadMethod pendingMethod;
		private int pendingHardwareType;
		private byte pendingUnit;

		public FirmwareTarget? Target
		{
			// Recomputed from the current image on every read instead of being stored.
			get { return FirmwareStartPlan.TargetOf(image); }
		}

		private bool LineFree
		{
			// True only when the link is up and no terminal send, listener, upload or other line
			// use is active.
			get { return connection.IsLinked && !connection.IsTerminalSending && !connection.IsLineListening && !connection.IsUploading && !connection.IsLineBusy; }
		}

		public bool CanStart
		{
			// Instead of checking IsUploading this uses IsRunning, which mirrors this view model's
			// own uploads. It also needs a loaded file with no reported problems and no known
			// mismatch. An unknown match, where the unit has not been detected, does not block
			// starting.
			get { return connection.IsLinked && !connection.IsTerminalSending && !connection.IsLineListening && !connection.IsLineBusy && !IsRunning && !IsDetecting && !ConfirmPending && !RecoveryPending && image != null && string.IsNullOrEmpty(ImageProblems) && !MatchIsBad; }
		}

		public bool CanStartRecovery
		{
			// Does not look at the image or the match, because the image was accepted when the
			// recovery was offered.
			get { return RecoveryPending && LineFree && !IsRunning && !IsDetecting; }
		}

		public bool CanDetect
		{
			get { return LineFree && !IsRunning && !IsDetecting && !ConfirmPending && !RecoveryPending; }
		}

		public string ConfirmText
		{
			get { return "After this update the device cannot be updated again over the serial line; a programmer is needed. Continue?"; }
		}

		public string RecoveryText
		{
			get { return "The device does not answer. Check the unit id and the speed; if writing stopped halfway, recover it: press Start recovery, then turn the device off and on."; }
		}

		public string StartRecoveryText
		{
			get { return "Start recovery"; }
		}

		[ObservableProperty] private int unitId = 1;
		[ObservableProperty] private bool isRunning;
		[ObservableProperty] private int packetsDone;
		[ObservableProperty] private int packetsTotal;
		[ObservableProperty] private bool resultIsGood;

		public string ProgressText
		{
			get
			{
				// Floors the percentage and shows 0 when the total is 0, which avoids dividing by
				// zero. Example: 37 of 120 packets gives floor(30.83) = 30, so the text reads "37
				// / 120 packets · 30 %".
				int percent = PacketsTotal > 0 ? (int)Math.Floor(100.0 * PacketsDone / PacketsTotal) : 0;
				return PacketsDone.ToString(CultureInfo.InvariantCulture) + " / " + PacketsTotal.ToString(CultureInfo.InvariantCulture) + " packets · " + percent.ToString(CultureInfo.InvariantCulture) + " %";
			}
		}

		/// <summary>
		/// These generated change hooks raise every computed property that depends on the changed
		/// value.
		/// </summary>
		partial void OnImageProblemsChanged(string value)
		{
			OnPropertyChanged("CanStart");
		}

		partial void OnIsDetectingChanged(bool value)
		{
			OnPropertyChanged("CanStart");
			OnPropertyChanged("CanDetect");
			OnPropertyChanged("CanStartRecovery");
		}

		partial void OnMatchIsBadChanged(bool value)
		{
			OnPropertyChanged("CanStart");
		}

		partial void OnRecoveryPendingChanged(bool value)
		{
			OnPropertyChanged("CanStart");
			OnPropertyChanged("CanDetect");
			OnPropertyChanged("CanStartRecovery");
		}

		partial void OnIsRunningChanged(bool value)
		{
			OnPropertyChanged("CanStart");
			OnPropertyChanged("CanDetect");
			OnPropertyChanged("CanStartRecovery");
			// Publishes the running state to the connection, whose IsUploading flag is part of
			// LineFree for this view and presumably for other users of the line.
			connection.SetUploading(value);
		}

		partial void OnPacketsDoneChanged(int value)
		{
			OnPropertyChanged("ProgressText");
		}

		partial void OnPacketsTotalChanged(int value)
		{
			OnPropertyChanged("ProgressText");
		}

		partial void OnUnitIdChanged(int value)
		{
			// A pending confirmation and a recovery offer both belong to one unit, so switching
			// units withdraws them before the match is recomputed.
			DropPending();
			DropRecovery();
			Refresh();
		}

		partial void OnConfirmPendingChanged(bool value)
		{
			OnPropertyChanged("CanStart");
			OnPropertyChanged("CanDetect");
		}

		/// <summary>
		/// Records a device reported from elsewhere. When asked, and only when nothing is running,
		/// detecting or waiting, it switches UnitId; OnUnitIdChanged then does the refresh. In
		/// every other case it refreshes directly.
		/// </summary>
		public void KnowDevice(FirmwareDevice device, bool selectUnit)
		{
			if (device == null)
				return;
			this.known[device.Unit] = device;
			if (selectUnit && !IsRunning && !IsDetecting && !ConfirmPending && !RecoveryPending && UnitId != device.Unit)
				UnitId = device.Unit;
			else
				Refresh();
		}

		private FirmwareDevice KnownFor(int unit)
		{
			FirmwareDevice device;
			return this.known.TryGetValue(unit, out device) ? device : null;
		}

		/// <summary>
		/// Rebuilds everything shown about the selected unit from the known table and the current
		/// image. It must run after any change to either of them, and it ends by raising CanStart
		/// because MatchIsBad and the image feed that flag.
		/// </summary>
		private void Refresh()
		{
			FirmwareDevice device = KnownFor(UnitId);
			KnownText = FirmwareStartPlan.DeviceLine(device, UnitId);
			NeedsDetect = device == null;
			FileCheck check = FirmwareStartPlan.Check(image, device, UnitId);
			MatchText = check.Sentence;
			MatchIsGood = check.Match == FileMatch.Matches;
			MatchIsBad = check.Match == FileMatch.Mismatch;
			// The mismatch text includes the file's header hardware type so the log shows both
			// sides of the comparison; any other match state gives an empty text.
			string mismatchNow = check.Match == FileMatch.Mismatch
				? ("firmware: " + check.Sentence + " (file hw " + image.HeaderHardwareType.ToString(CultureInfo.InvariantCulture) + ")")
				: "";
			if (this.mismatchLog.Next(mismatchNow))
				log.Warning(mismatchNow);
			OnPropertyChanged("CanStart");
		}

		[RelayCommand]
		private void Detect()
		{
			// Repeats the CanDetect guard so a command invoked while the line is taken does
			// nothing.
			if (!CanDetect)
				return;
			// Units outside 1..247, such as 0 or 248, are rejected before any traffic is sent.
			if (!ModbusUnit.IsValid(UnitId))
			{
				ResultText = "Unit id must be 1..247.";
				return;
			}
			byte unit = ModbusUnit.ToByte(UnitId);
			FirmwareDevice found = null;
			bool done = false;
			IsDetecting = true;
			Fault = "";
			log.Info("firmware: detect unit " + unit.ToString(CultureInfo.InvariantCulture));
			// done is set only after FirmwareStartPlan.Detect returns. If the read throws, done
			// stays false and the final delegate changes nothing but IsDetecting.
			DeviceWork.Run(
				delegate { found = FirmwareStartPlan.Detect(connection.CreateModbusMaster(log), unit); done = true; },
				delegate (Exception ex) { Fault = "Could not read the device. See the log."; log.Error("firmware detect: " + ex.Message); },
				delegate
				{
					IsDetecting = false;
					if (!done)
						return;
					if (found == null)
					{
						// No answer removes the old entry so stale data is not compared with the
						// file. KnownText is written after Refresh because Refresh sets it too.
						this.known.Remove(unit);
						Refresh();
						KnownText = "unit " + unit.ToString(CultureInfo.InvariantCulture) + " did not answer";
						log.Info("firmware detect: unit " + unit.ToString(CultureInfo.InvariantCulture) + " did not answer");
					}
					else
					{
						log.Info("firmware detect: unit " + unit.ToString(CultureInfo.InvariantCulture) + " " + found.Text + " · update " + UpdateMethodText.Short(found.InPlace) + (found.BoardHardwareType.HasValue ? " · board " + found.BoardHardwareType.Value.ToString(CultureInfo.InvariantCulture) : ""));
						// selectUnit is false because this result is already for the selected
						// unit.
						KnowDevice(found, false);
					}
				});
		}

		[RelayCommand]
		private void ChooseImage()
		{
			OpenFileDialog dialog = new OpenFileDialog();
			dialog.Filter = "Firmware files (*.bin)|*.bin|All files (*.*)|*.*";
			// A cancelled dialog keeps the current file and any pending offer.
			if (dialog.ShowDialog() != true)
				return;
			// A pending confirmation or recovery offer refers to the previous image, so both are
			// dropped before a new file is read.
			DropPending();
			DropRecovery();
			try
			{
				image = FirmwareImage.Load(dialog.FileName);
				ImageText = image.FileName;
				log.Info("firmware file: " + image);
				Fault = "";
			}
			catch (Exception ex)
			{
				// After a failed load image is null, and CheckImage still runs so the texts and
				// CanStart reflect that no file is loaded.
				image = null;
				ImageText = "Could not read the file.";
				log.Error("firmware file: " + ex.Message);
			}
			CheckImage();
		}

		/// <summary>
		/// Fills the file description and the problem sentence, then refreshes the match. The
		/// detail sentence is shown only when there is a purpose sentence.
		/// </summary>
		private void CheckImage()
		{
			PurposeText = FirmwareStartPlan.PurposeSentence(image);
			DetailText = PurposeText.Length > 0 ? FirmwareStartPlan.DetailSentence(image) : "";
			PurposeTip = FirmwareStartPlan.HeaderTip(image);
			ImageProblems = FirmwareStartPlan.FileProblemSentence(image);
			if (ImageProblems.Length > 0)
				log.Warning("firmware file refused: " + string.Join("; ", new List<string>(image.Check((byte)image.HeaderHardwareType, false)).ToArray()) + " · hw " + image.HeaderHardwareType.ToString(CultureInfo.InvariantCulture));
			Refresh();
		}

		[RelayCommand]
		private void Start()
		{
			if (!CanStart)
				return;
			// Works on a local copy, so choosing another file while the probe runs does not change
			// what is uploaded.
			FirmwareImage img = image;
			FirmwareTarget? t = FirmwareStartPlan.TargetOf(img);
			if (t == null)
				return;
			FirmwareTarget target = t.Value;
			ResultText = "";
			ResultIsGood = false;
			Fault = "";
			DeviceLine = "";
			InfoText = "";
			if (!ModbusUnit.IsValid(UnitId))
			{
				ResultText = "Unit id must be 1..247.";
				return;
			}
			byte unit = ModbusUnit.ToByte(UnitId);
			ProbeResult probe = null;
			// IsRunning covers only the probe. It is cleared in the final delegate and set again
			// by whichever stage follows.
			IsRunning = true;
			log.Info("firmware: reading unit " + unit.ToString(CultureInfo.InvariantCulture) + " (" + FirmwareStartPlan.FileProductName(img) + " file)");
			DeviceWork.Run(
				delegate { probe = FirmwareStartPlan.Probe(connection.CreateModbusMaster(log), unit); },
				delegate (Exception ex) { Fault = "Could not read the device. See the log."; log.Error("firmware read: " + ex.Message); },
				delegate
				{
					IsRunning = false;
					// probe is null when Probe threw; Fault and the log already hold the error.
					if (probe == null)
						return;
					// The route depends on whether the unit answered, which product it named, and
					// the file's target.
					StartRoute route = FirmwareStartPlan.Route(probe.Answered, probe.Product, target);
					log.Info("firmware: unit " + unit.ToString(CultureInfo.InvariantCulture) + " " + (probe.Answered ? "answered (" + probe.Product + ")" : "did not answer") + " -> " + route.Kind);
					if (route.Kind == StartRouteKind.Refuse)
					{
						ResultText = route.Sentence;
						ResultIsGood = false;
						return;
					}
					if (route.Kind == StartRouteKind.Recover)
					{
						AskRecovery(img, target, unit);
						return;
					}
					// The TALSARA read also receives the product name reported by the probe.
					if (target == FirmwareTarget.Talsara)
						StartTalsara(img, unit, probe.Product);
					else
						StartOblero(img, unit);
				});
		}

		private void AskRecovery(FirmwareImage img, FirmwareTarget target, byte unit)
		{
			FirmwareDevice device = KnownFor(unit);
			string refusal = FirmwareStartPlan.RecoveryRefusal(img, KnownFor(unit));
			if (refusal.Length > 0)
			{
				ResultText = refusal;
				ResultIsGood = false;
				log.Info(device != null && device.InPlace == true ? ("firmware: no answer from unit " + unit.ToString(CultureInfo.InvariantCulture) + ", known to update in place (" + device.Source + ") - recovery not offered") : ("firmware: no answer, file hw " + img.HeaderHardwareType.ToString(CultureInfo.InvariantCulture) + " is not a legacy-loader file - recovery not offered"));
				return;
			}
			recoveryImage = img;
			recoveryTarget = target;
			recoveryUnit = unit;
			RecoveryPending = true;
		}

		[RelayCommand]
		private void StartRecovery()
		{
			if (!CanStartRecovery || recoveryImage == null)
				return;
			FirmwareImage img = recoveryImage;
			FirmwareTarget target = recoveryTarget;
			byte unit = recoveryUnit;
			// The offer is withdrawn before the upload starts, so it cannot be started twice.
			DropRecovery();
			// A BUILD_ID is only looked up for OBLERO. For TALSARA, expected stays null, which also skips
			// the read-back in RunLegacy.
			int? expected = target == FirmwareTarget.Oblero ? ObleroBuildRecord.Lookup(img.FilePath, img.Sha256Prefix) : (int?)null;
			log.Info("firmware: user chose recovery for unit " + unit.ToString(CultureInfo.InvariantCulture) + (target == FirmwareTarget.Oblero ? " · expected BUILD_ID " + (expected.HasValue ? expected.Value.ToString(CultureInfo.InvariantCulture) : "not known") : ""));
			// Recovery uses MethodFor(false), while the paths that run after a device answers use
			// MethodFor(true).
			RunLegacy(img, target, FirmwareStartPlan.MethodFor(false), expected, unit);
		}

		[RelayCommand]
		private void CancelRecovery()
		{
			if (!RecoveryPending)
				return;
			DropRecovery();
			ResultText = "Nothing was sent.";
		}

		private void DropRecovery()
		{
			RecoveryPending = false;
			recoveryImage = null;
		}

		private void ForgetAfterUpload()
		{
			this.known.Clear();
			Refresh();
		}

		private void StartOblero(FirmwareImage img, byte unit)
		{
			ObleroIdentity identity = null;
			int hw = 8;
			bool read = false;
			IsRunning = true;
			log.Info("firmware: reading OBLERO unit " + unit.ToString(CultureInfo.InvariantCulture));
			DeviceWork.Run(
				delegate
				{
					ObleroDevice device = new ObleroDevice(connection.CreateModbusMaster(log), unit);
					// The generation cache and link key come from the connection; the upload paths
					// clear the cache when they finish.
					device.GenerationCache = connection.ObleroGenerations;
					device.LinkKey = connection.Link;
					try { identity = device.ReadIdentity(); }
					catch (ModbusNoReplyException) { identity = null; }
					if (identity != null && !identity.IsV2)
						hw = device.ReadHardwareType(identity.Caps);
					read = true;
				},
				delegate (Exception ex) { Fault = "Could not read the device. See the log."; log.Error("firmware read: " + ex.Message); },
				delegate
				{
					IsRunning = false;
					if (read)
						AfterRead(identity, hw, unit, img);
				});
		}

		private void StartTalsara(FirmwareImage img, byte unit, string product)
		{
			TalsaraSettings settings = null;
			TalsaraDiagnostics diagnostics = null;
			bool read = false;
			IsRunning = true;
			log.Info("firmware: reading TALSARA unit " + unit.ToString(CultureInfo.InvariantCulture));
			DeviceWork.Run(
				delegate
				{
					TalsaraDevice device = new TalsaraDevice(connection.CreateModbusMaster(log), unit);
					try
					{
						settings = device.ReadSettings();
						diagnostics = device.ReadV3Diagnostics(settings);
					}
					catch (ModbusNoReplyException)
					{
						settings = null;
						diagnostics = null;
					}
					read = true;
				},
				delegate (Exception ex) { Fault = "Could not read the device. See the log."; log.Error("firmware read: " + ex.Message); },
				delegate
				{
					IsRunning = false;
					if (read)
						AfterReadTalsara(settings, diagnostics, unit, img, product);
				});
		}

		private static string TalsaraFirmwareText(TalsaraSettings settings)
		{
			if (settings == null)
				return "";
			if (settings.FirmwareUpgraded != null && !settings.FirmwareUpgraded.IsBlank)
				return settings.FirmwareUpgraded.ToString();
			return settings.FirmwareOriginal == null ? "" : settings.FirmwareOriginal.ToString();
		}

		private void AfterReadTalsara(TalsaraSettings settings, TalsaraDiagnostics diagnostics, byte unit, FirmwareImage img, string product)
		{
			if (settings == null)
			{
				AskRecovery(img, FirmwareTarget.Talsara, unit);
				return;
			}
			UploadMethod talsaraMethod = FirmwareStartPlan.MethodFor(true);
			// Only "TALSARA V-I" is kept as the product name. Any other product is recorded as "TALSARA
			// IO".
			this.known[unit] = FirmwareDevice.FromTalsara(unit, product == "TALSARA V-I" ? product : "TALSARA IO", true, diagnostics, TalsaraFirmwareText(settings), "this page");
			Refresh();
			ObleroUploadDecision decision = FirmwareUploadPlan.DecideTalsara(settings != null, diagnostics, img);
			DeviceLine = decision.DeviceLine;
			InfoText = decision.InfoSentence;
			log.Info("firmware: TALSARA " + (settings == null ? "no answer" : diagnostics == null ? "not v3 / no diagnostics" : "board " + HardwareType.TalsaraBoardName(diagnostics.HardwareType)) + " · file hw " + img.HeaderHardwareType.ToString(CultureInfo.InvariantCulture) + " -> " + decision.Path + (decision.Refused ? " · refused" : ""));
			if (decision.Refused)
			{
				ResultText = decision.RefusalSentence;
				ResultIsGood = false;
				return;
			}
			if (decision.Path == ObleroUploadPath.AB)
			{
				int? expected = ObleroBuildRecord.Lookup(img.FilePath, img.Sha256Prefix);
				log.Info("firmware: expected BUILD_ID " + (expected.HasValue ? expected.Value.ToString(CultureInfo.InvariantCulture) : "not known (no BUILD_KAYIT.txt line for this file)"));
				// The board hardware type from the diagnostics becomes the type the A/B uploader
				// expects, together with the BUILD_ID found for the file, if any.
				RunTalsaraAb(img, settings, (byte)diagnostics.HardwareType, unit, expected);
				return;
			}
			// This TALSARA legacy path has no expected BUILD_ID, so the OBLERO read-back in RunLegacy
			// never runs for it.
			RunLegacy(img, FirmwareTarget.Talsara, talsaraMethod, null, 0);
		}

		private void RunTalsaraAb(FirmwareImage img, TalsaraSettings settings, byte hw, byte unit, int? expected)
		{
			IsRunning = true;
			PacketsDone = 0;
			PacketsTotal = img.Packets;
			QuietText = "";
			Steps.Clear();
			foreach (string step in FirmwareUploadPlan.AbSteps)
				Steps.Add(new StepViewModel(step));
			Mark(0, "done", "");
			TalsaraAbUploader.Options options = new TalsaraAbUploader.Options { ExpectedHardwareType = hw, ExpectedBuildId = expected };
			TalsaraOtaResult result = null;
			log.Info("firmware: TALSARA · A/B · " + img + " · no requests for " + TalsaraAbUploader.QuietAfterCommitMs(img.Packets, options).ToString(CultureInfo.InvariantCulture) + " ms after COMMIT");
			DeviceWork.Run(
				delegate
				{
					TalsaraDevice device = new TalsaraDevice(connection.CreateModbusMaster(log), unit);
					// Progress arrives during the work and goes through DeviceWork.Dispatch before
					// it touches Steps or the packet counters.
					result = new TalsaraAbUploader(device, settings, log, options).Run(img, delegate (ObleroOtaProgress p) { DeviceWork.Dispatch(delegate { OnTalsaraAbPhase(p); }); });
				},
				delegate (Exception ex) { Fault = "The update stopped unexpectedly. See the log."; log.Error("firmware: " + ex.Message); },
				delegate
				{
					IsRunning = false;
					QuietText = "";
					// The device tables are forgotten even when the upload failed or threw.
					ForgetAfterUpload();
					if (result != null)
						FinishTalsaraAb(result, expected);
				});
		}

		private void OnTalsaraAbPhase(ObleroOtaProgress p)
		{
			if (p.Phase == "packets")
			{
				PacketsDone = p.PacketsDone;
				PacketsTotal = p.PacketsTotal;
			}
			// The quiet sentence gets PacketsTotal minus PacketsDone from the report and is
			// cleared for any other phase.
			QuietText = p.Phase == "quiet" ? FirmwareUploadPlan.QuietSentence(p.PacketsTotal - p.PacketsDone) : "";
			int index = FirmwareUploadPlan.TalsaraAbStepIndex(p.Phase);
			if (index < 0)
				return;
			for (int i = 1; i < index; i++)
				if (Steps[i].State != "done")
					Mark(i, "done", "");
			Mark(index, "now", "");
		}

		private void FinishTalsaraAb(TalsaraOtaResult r, int? expected)
		{
			ResultIsGood = r.Succeeded;
			log.Info("firmware result: " + r.Outcome + " · " + r.Message + " · " + r.PacketsSent.ToString(CultureInfo.InvariantCulture) + " packets, " + r.Retries.ToString(CultureInfo.InvariantCulture) + " retries, " + r.Duration.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s, quiet " + r.QuietMs.ToString(CultureInfo.InvariantCulture) + " ms");
			ResultText = FirmwareUploadPlan.TalsaraAbResultSentence(r, expected);
			int last = Steps.Count - 1;
			if (r.Succeeded)
			{
				for (int i = 0; i <= last; i++)
					Mark(i, "done", "");
				return;
			}
			int current = 0;
			for (int i = 0; i <= last; i++)
				if (Steps[i].State == "now")
					current = i;
			if (r.Outcome == ObleroOtaOutcome.NoStaging || r.Outcome == ObleroOtaOutcome.ImageRejected)
				current = 0;
			Mark(current, "failed", "");
		}

		private void AfterRead(ObleroIdentity identity, int hw, byte unit, FirmwareImage img)
		{
			if (identity == null)
			{
				AskRecovery(img, FirmwareTarget.Oblero, unit);
				return;
			}
			UploadMethod method = FirmwareStartPlan.MethodFor(true);
			this.known[unit] = FirmwareDevice.FromOblero(unit, identity, hw, "this page");
			Refresh();
			ObleroUploadDecision decision = FirmwareUploadPlan.DecideOblero(identity, hw, img);
			DeviceLine = decision.DeviceLine;
			InfoText = decision.InfoSentence;
			log.Info("firmware: " + (identity == null ? "no answer" : identity.ToString()) + " · board " + hw.ToString(CultureInfo.InvariantCulture) + " · file hw " + img.HeaderHardwareType.ToString(CultureInfo.InvariantCulture) + " -> " + decision.Path + (decision.Refused ? " · refused" : "") + (decision.NeedsConfirmation ? " · asks (v3 file, old loader)" : ""));
			if (decision.Refused)
			{
				ResultText = decision.RefusalSentence;
				ResultIsGood = false;
				return;
			}
			// The pending fields are filled in both cases, because RunPending reads its inputs
			// from them.
			pendingDecision = decision;
			pendingImage = img;
			pendingMethod = method;
			pendingHardwareType = hw;
			pendingUnit = unit;
			if (decision.NeedsConfirmation)
				ConfirmPending = true;
			else
				RunPending();
		}

		[RelayCommand]
		private void UploadAnyway()
		{
			// LineFree is checked again because the line may have been taken while the question
			// was shown.
			if (!ConfirmPending || pendingDecision == null || !LineFree)
				return;
			ConfirmPending = false;
			log.Info("firmware: user chose to upload v3 to a device with the old loader");
			RunPending();
		}

		[RelayCommand]
		private void CancelUpload()
		{
			if (!ConfirmPending)
				return;
			// Clears the decision and image, so a later RunPending does nothing.
			DropPending();
			ResultText = "Nothing was sent.";
		}

		private void DropPending()
		{
			ConfirmPending = false;
			pendingDecision = null;
			pendingImage = null;
		}

		private void RunPending()
		{
			ObleroUploadDecision decision = pendingDecision;
			FirmwareImage img = pendingImage;
			if (decision == null || img == null)
				return;
			// Cleared before starting, so a second call runs nothing.
			pendingDecision = null;
			pendingImage = null;
			// The BUILD_ID is looked up for the file path and hash prefix; when no record is
			// found, expected is null.
			int? expected = ObleroBuildRecord.Lookup(img.FilePath, img.Sha256Prefix);
			log.Info("firmware: expected BUILD_ID " + (expected.HasValue ? expected.Value.ToString(CultureInfo.InvariantCulture) : "not known (no BUILD_KAYIT.txt line for this file)"));
			if (decision.Path == ObleroUploadPath.AB)
				RunAb(img, (byte)pendingHardwareType, pendingUnit, expected);
			else
				RunLegacy(img, FirmwareTarget.Oblero, pendingMethod, expected, pendingUnit);
		}

		private void RunAb(FirmwareImage img, byte hw, byte unit, int? expected)
		{
			IsRunning = true;
			PacketsDone = 0;
			PacketsTotal = img.Packets;
			Steps.Clear();
			foreach (string step in FirmwareUploadPlan.AbSteps)
				Steps.Add(new StepViewModel(step));
			Mark(0, "done", "");
			ObleroAbUploader.Options options = new ObleroAbUploader.Options { ExpectedHardwareType = hw, ExpectedBuildId = expected };
			ObleroOtaResult result = null;
			log.Info("firmware: OBLERO · A/B · " + img);
			DeviceWork.Run(
				delegate
				{
					ObleroDevice device = new ObleroDevice(connection.CreateModbusMaster(log), unit);
					result = new ObleroAbUploader(device, log, options).Run(img, delegate (ObleroOtaProgress p) { DeviceWork.Dispatch(delegate { OnAbPhase(p); }); });
				},
				delegate (Exception ex) { Fault = "The update stopped unexpectedly. See the log."; log.Error("firmware: " + ex.Message); },
				delegate
				{
					IsRunning = false;
					connection.ObleroGenerations.Clear();
					ForgetAfterUpload();
					if (result != null)
						FinishAb(result, expected);
				});
		}

		private void OnAbPhase(ObleroOtaProgress p)
		{
			if (p.Phase == "packets")
			{
				PacketsDone = p.PacketsDone;
				PacketsTotal = p.PacketsTotal;
			}
			int index = FirmwareUploadPlan.AbStepIndex(p.Phase);
			if (index < 0)
				return;
			for (int i = 1; i < index; i++)
				if (Steps[i].State != "done")
					Mark(i, "done", "");
			Mark(index, "now", "");
		}

		private void FinishAb(ObleroOtaResult r, int? expected)
		{
			ResultIsGood = r.Succeeded;
			log.Info("firmware result: " + r.Outcome + " · " + r.Message + " · " + r.PacketsSent.ToString(CultureInfo.InvariantCulture) + " packets, " + r.Retries.ToString(CultureInfo.InvariantCulture) + " retries, " + r.Duration.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s");
			ResultText = FirmwareUploadPlan.WithTableNote(FirmwareUploadPlan.AbResultSentence(r, expected), FirmwareTarget.Oblero, r.Succeeded, r.IdentityAfter == null ? null : r.IdentityAfter.Diagnostics);
			int last = Steps.Count - 1;
			if (r.Succeeded)
			{
				for (int i = 0; i <= last; i++)
					Mark(i, "done", "");
				return;
			}
			int current = 0;
			for (int i = 0; i <= last; i++)
				if (Steps[i].State == "now")
					current = i;
			if (r.Outcome == ObleroOtaOutcome.NoStaging)
				current = 0;
			Mark(current, "failed", "");
		}

		private void RunLegacy(FirmwareImage img, FirmwareTarget target, UploadMethod method, int? expected, byte unit)
		{
			IsRunning = true;
			ResultText = "";
			ResultIsGood = false;
			Fault = "";
			PacketsDone = 0;
			PacketsTotal = img.Packets;
			Steps.Clear();
			foreach (string step in FirmwareUploadPlan.Steps(target, method))
				Steps.Add(new StepViewModel(step));
			Mark(0, "done", "");
			// Must be set before the work starts, since OnPhase reads it during the upload.
			this.runningMethod = method;
			LegacyUploader.Options options = FirmwareUploadPlan.Options(connection.Link, target, method);
			options.Phase = delegate (LegacyPhase p) { DeviceWork.Dispatch(delegate { OnPhase(p); }); };
			LegacyEntry entry = FirmwareUploadPlan.Entry(target, method);
			byte hw = FirmwareUploadPlan.HardwareTypeOf(target);
			LegacyResult result = null;
			ObleroIdentity after = null;
			ObleroDiagnostics diagnosticsAfter = null;
			log.Info("firmware: " + target + " · " + method + " · " + img);
			DeviceWork.Run(
				delegate
				{
					result = new LegacyUploader(connection.Link, log, options).Run(img, hw, entry, delegate (int done, int total)
					{
						DeviceWork.Dispatch(delegate
						{
							PacketsDone = done;
							PacketsTotal = total;
							// Every packet report marks the "writing" step of this method as
							// current; Mark ignores an index of -1.
							int index = FirmwareUploadPlan.StepIndex(method, "writing");
							Mark(index, "now", "");
						});
					});
					// The new firmware is only read back after a successful OBLERO legacy upload
					// whose file has a known BUILD_ID. The read is tried up to 5 times, sleeping 1
					// s before each try, so it lasts at most about 5 s. Read errors are logged and
					// retried. If every try fails, after stays null.
					bool confirm = target == FirmwareTarget.Oblero && expected != null && result != null && result.Succeeded;
					if (confirm)
						for (int i = 0; i < 5 && after == null; i++)
						{
							Thread.Sleep(1000);
							try
							{
								ObleroDevice device = new ObleroDevice(connection.CreateModbusMaster(log), unit);
								after = device.ReadIdentity();
							}
							catch (Exception ex)
							{
								log.Warning("firmware: reading the new firmware: " + ex.Message);
							}
						}
					// Diagnostics come either from a separate read that NeedsDiagnosticsRead asks
					// for, or from the identity read back above. Otherwise diagnosticsAfter stays
					// null.
					if (FirmwareUploadPlan.NeedsDiagnosticsRead(target, result != null && result.Succeeded, confirm, img))
						diagnosticsAfter = FirmwareUploadPlan.ReadDiagnosticsAfterUpload(delegate { return new ObleroDevice(connection.CreateModbusMaster(log), unit); }, 5, 1000, null, log);
					else if (after != null)
						diagnosticsAfter = after.Diagnostics;
				},
				delegate (Exception ex) { Fault = "The update stopped unexpectedly. See the log."; log.Error("firmware: " + ex.Message); },
				delegate
				{
					// Stops any countdown and clears its detail before the result is shown.
					StopCountdown();
					IsRunning = false;
					connection.ObleroGenerations.Clear();
					// The device just got new firmware, so everything known about any unit is
					// dropped and must be detected again. The OBLERO generation cache is cleared
					// above for the same reason.
					ForgetAfterUpload();
					if (result != null)
						Finish(result, target, method, expected, after, diagnosticsAfter);
				});
		}

		private void OnPhase(LegacyPhase p)
		{
			int index = FirmwareUploadPlan.StepIndex(runningMethod, p.Name);
			if (index < 0)
				return;
			for (int i = 1; i < index; i++)
				if (Steps[i].State != "done")
					Mark(i, "done", "");
			StopCountdown();
			Mark(index, "now", FirmwareUploadPlan.Instruction(p.Name));
			if (p.Seconds > 0)
			{
				countdownStep = index;
				countdownText = FirmwareUploadPlan.Instruction(p.Name);
				countdownEnd = DateTime.UtcNow.AddSeconds(p.Seconds);
				ShowCountdown();
				countdown.Start();
			}
		}

		private void ShowCountdown()
		{
			if (countdownStep < 0 || countdownStep >= Steps.Count)
			{
				countdown.Stop();
				return;
			}
			// Rounds up and never goes below 0: 2.1 s remaining shows 3, and a past end time shows
			// 0 and stops the timer.
			int left = Math.Max(0, (int)Math.Ceiling((countdownEnd - DateTime.UtcNow).TotalSeconds));
			Steps[countdownStep].Detail = countdownText + " " + left.ToString(CultureInfo.InvariantCulture) + " s left.";
			if (left == 0)
				countdown.Stop();
		}

		private void StopCountdown()
		{
			countdown.Stop();
			if (countdownStep >= 0 && countdownStep < Steps.Count)
				Steps[countdownStep].Detail = "";
			countdownStep = -1;
		}

		private void Finish(LegacyResult r, FirmwareTarget target, UploadMethod method, int? expected, ObleroIdentity after, ObleroDiagnostics diagnosticsAfter)
		{
			ResultIsGood = r.Succeeded;
			log.Info("firmware result: " + r.Outcome + " · " + r.Message + " · " + r.PacketsSent.ToString(CultureInfo.InvariantCulture) + " packets, " + r.Retries.ToString(CultureInfo.InvariantCulture) + " retries, " + r.Duration.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s");
			ResultText = FirmwareUploadPlan.ResultSentence(r, method) + LegacyUploadPolicy.FixedBaudAdvice(connection.Link, target == FirmwareTarget.Talsara, r);
			if (target == FirmwareTarget.Oblero && r.Succeeded)
			{
				// For a successful OBLERO upload the BUILD_ID check overrides the success: a
				// Different verdict turns the result bad, replaces the text, and fails the last
				// step.
				BuildIdVerdict verdict = FirmwareUploadPlan.CheckBuild(expected, after);
				log.Info("firmware: BUILD_ID " + verdict + (after != null ? " (device " + after.BuildId.ToString(CultureInfo.InvariantCulture) + ")" : ""));
				if (verdict == BuildIdVerdict.Different)
				{
					ResultIsGood = false;
					ResultText = FirmwareUploadPlan.BuildSentence(expected.Value, after.BuildId);
					Mark(Steps.Count - 1, "failed", "");
					return;
				}
			}
			int last = Steps.Count - 1;
			if (r.Succeeded)
			{
				// The table note is added only on success.
				ResultText = FirmwareUploadPlan.WithTableNote(ResultText, target, r.Succeeded, diagnosticsAfter);
				for (int i = 0; i <= last; i++)
					Mark(i, "done", "");
				return;
			}
			int current = 0;
			for (int i = 0; i <= last; i++)
				if (Steps[i].State == "now")
					current = i;
			// An ImageRejected outcome is shown against step 0, whichever step was current.
			if (r.Outcome == LegacyOutcome.ImageRejected)
				current = 0;
			Mark(current, "failed", "");
		}

		private void Mark(int index, string state, string detail)
		{
			if (index < 0 || index >= Steps.Count)
				return;
			Steps[index].State = state;
			Steps[index].Detail = detail ?? "";
		}
	}
}
