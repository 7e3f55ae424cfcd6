using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace ZTerminal.Oblero
{
    public static class ObisScreen
    {
        // at this width the source panel and the table read side by side instead of stacking
        public const double TwoColumnMinWidth = 1100.0;

        public const string ListenTitle = "Find the codes your meter sends";

        public const string ListenIntro =
            "Listen to the meter and pick the codes you want from what it sends.";

        public const string SaveFirstNote =
            "First, save the card's current table to a CSV file, so you can restore it later.";

        public const string ListeningWarning =
            "While listening, the card does not read the meter. Its data stays empty until you load a new list.";

        public const string OrderNote =
            "Codes appear in the order the meter sends them.";

        public const string ListeningLeftNote =
            "The card is not reading the meter - it was left in listening mode.";

        public const string LoadListNote =
            "Load a list to start again.";

        public const string LoadOrRestoreNote =
            "Load a list, or restore the table it had before.";

        // what a row's tag says when the name deserves saying twice.
        public const string NoValueTag = "no value";
        public const string NotUsableTag = "not usable";

        public const string PairNote =
            "Pair: the same code twice in a row, so one value is split in two.";

        public const string EmptyListText =
            "No rows yet. Start from a list, listen to the meter or add a row.";

        public const string NoFileText = "No file chosen";

        public const string ListIntro =
            "Pick a ready-made list for your meter type.";

        public const string LoadAboutNote =
            "Loading 64 rows takes about 10 s and ends with a read back. The card clears its values; they fill in at each meter's next good read.";

        public const string AddRowsFirst = "Add rows to the list first.";
        public const string FixRowNote = "Fix the highlighted row to load the table.";
        public const string NotReadYet = "Not read yet.";

        public const string ListenUnsupportedNote =
            "This card cannot listen to the meter. Update its firmware to use this.";

        public const string BuiltInBackupText =
            "The card uses its built-in table, so there is nothing to save.";

        public const string ListenErrorText =
            "Listening stopped because of an error.";

        public const string TablePendingText =
            "The card is waiting for a table and does not read the meters. Load a list to start.";

        public const bool SelectedAtStart = false;

        public const string CardIntro =
            "The list shows the card's table. Change it here, or start a new list in step 2.";

        public const string SourceNote =
            "Each choice replaces the list in step 1. If you changed the list, you are asked first.";

        // at or above this width the source panel and the table sit side by side.
        public static bool TwoColumns(double windowWidth)
        {
            return windowWidth >= TwoColumnMinWidth;
        }

        public static string ConfirmText(bool savedToFile)
        {
            if (!savedToFile)
                return "Listening replaces the card's table with a search table. The table is not saved to a file yet.";
            return "Listening replaces the card's table with a search table. You saved a copy you can restore.";
        }

        public static string BackupSavedText(string fileName)
        {
            return "The card's table was saved to " + fileName + ".";
        }

        public static string ListCountNote(int lists)
        {
            return N(lists) + " lists. Using one replaces the rows you are editing.";
        }

        // validation the editor applies to one row as the row changes.
        // null means fine; an empty row asks for a code.
        public static string RowError(string code)
        {
            if (string.IsNullOrEmpty(code))
                return "Enter a code.";
            // length is checked before ValidateCode, so an overlong code always gets the length
            // message, whatever it contains.
            if (code.Length > 8)
                return "Use up to " + N(8) + " characters.";
            if (ObleroObisTable.ValidateCode(code) != null)
                return "Use letters, digits and signs, no spaces.";
            return null;
        }

        // the whole list's verdict, row by row: the first empty or unworkable row in the list.
        public static string BlockText(IList<string> rows)
        {
            if (rows == null)
                return null;

            for (int i = 0; i < rows.Count; i++)
            {
                string row = rows[i];
                string error = RowError(row);
                if (error == null)
                    continue;

                // the wording follows RowError's order of checks: empty, then too long, then any
                // other rejected code. a change to RowError's checks needs this to follow.
                string what = string.IsNullOrEmpty(row) ? "a code"
                    : (row.Length > 8 ? "a shorter code" : "a code without spaces");
                return "Row " + ScreenNumber.FromOne(i) + " needs " + what + " before the table can be loaded.";
            }

            return null;
        }

        // a number the meter count box holds, or null when it holds nothing or a count
        // outside 1..10.
        public static int? MeterCountOf(string deviceValue)
        {
            int n;
            // NumberStyles.None accepts digits only, so signs, separators and inner spaces fail;
            // Trim handles outer spaces. "03" still reads as 3.
            if (string.IsNullOrEmpty(deviceValue) ||
                !int.TryParse(deviceValue.Trim(),                 NumberStyles.None,                 CultureInfo.InvariantCulture, out n))
                return null;
            if (n < 1 || n > 10)
                return null;
            return n;
        }

        // how full the table is going to need to be: the rows kept, the meters, and the room left.
        // the meter count comes from the device read, so the product says so until there is one.
        public static string CountText(int rows, int? meters)
        {
            string rowsText = Rows(rows);
            // the over-limit check comes first, so an unread count still reports the 64-row cap
            // for a longer list.
            if (IsOverLimit(rows, meters))
            {
                int max = MaxRows(meters);
                // max drops below 64 only with 5 or more meters, so meters.Value is never read
                // while meters is null.
                return rowsText + Dot + "at most " + N(max) +
                    (max < 64
                        ? " with " + N(meters.Value) + " meters"
                        : "");
            }
            if (meters == null)
                return rowsText + Dot + "read the device to see the meter count";

            int m = meters.Value;
            // 20 rows with 10 meters use 200 of 256 places.
            return rowsText + Dot + N(m) + (m == 1 ? " meter uses " : " meters use ")
                + N(rows * m) + " of " + N(256) + " places";
        }

        // the limit as a product; an unread meter count counts as one meter.
        public static string LimitProblem(int rows, int? meters)
        {
            return ObleroObisLimits.Check(rows, meters ?? 1);
        }

        // true when the left button may send what is in the list.
        public static bool CanLoad(IList<string> rows, int? meters)
        {
            return LoadHint(rows, meters) == null;
        }

        // what the box under the count line says, and what gates the left button -
        // they never part company, because a button lied about is worse than none.
        public static string LoadHint(IList<string> rows, int? meters)
        {
            // the first reason found wins, in this order. the over-limit text comes before the
            // general check so it can say how many rows to go: 70 rows with 5 meters (max 51) asks
            // to remove 19.
            if (rows == null || rows.Count == 0)
                return AddRowsFirst;
            if (BlockText(rows) != null)
                return FixRowNote;
            if (IsOverLimit(rows.Count, meters))
                return "Remove " + Rows(rows.Count - MaxRows(meters)) + " first.";
            // null here means the list can be loaded; an unread meter count is checked as one
            // meter.
            return LimitProblem(rows.Count, meters);
        }

        // one flag per row, true where the row is half of a pair.
        public static IList<bool> PairFlags(IList<string> rows)
        {
            // one question, one pass: PairPartners owns what a pair is.
            int[] partner = PairPartners(rows);
            // one flag per row; null rows give an empty list.
            bool[] flags = new bool[partner.Length];
            for (int i = 0; i < partner.Length; i++)
                flags[i] = partner[i] >= 0;
            return flags;
        }

        // the row the next added row goes under: under the selected row, or the end when nothing
        // is selected. returns the index of the new row.
        public static int AddRow(IList<string> rows, int selected)
        {
            if (rows == null)
                throw new ArgumentNullException("rows");

            // an out-of-range selection, -1 for none included, appends at the end.
            int at = (selected >= 0 && selected < rows.Count) ? (selected + 1) : rows.Count;
            rows.Insert(at, "");
            return at;
        }

        // removes the selected row and tells the caller what is selected afterwards.
        // the selection stays where it was; when the last row went, there is nothing left to select.
        public static int DeleteRow(IList<string> rows, int selected)
        {
            if (rows == null)
                throw new ArgumentNullException("rows");
            // an invalid selection removes nothing and reports no selection.
            if (selected < 0 || selected >= rows.Count)
                return -1;

            rows.RemoveAt(selected);

            if (rows.Count == 0)
                return -1;
            // deleting the last of 3 rows (index 2) selects index 1; any other index stays and now
            // points at the row that followed.
            return (selected >= rows.Count) ? (rows.Count - 1) : selected;
        }

        // moves the selected row one step and returns where it went.
        // a move at either end is a no-op rather than an error.
        public static int MoveUp(IList<string> rows, int selected)
        {
            if (rows == null)
                throw new ArgumentNullException("rows");
            // the index comes back unchanged even when out of range, so the caller's selection is
            // left as it was.
            if (selected <= 0 || selected >= rows.Count)
                return selected;

            string held = rows[selected - 1];
            rows[selected - 1] = rows[selected];
            rows[selected] = held;
            return selected - 1;
        }

        public static int MoveDown(IList<string> rows, int selected)
        {
            if (rows == null)
                throw new ArgumentNullException("rows");
            // the last row, or an out-of-range selection, returns the index unchanged.
            if (selected < 0 || selected >= rows.Count - 1)
                return selected;

            string held = rows[selected + 1];
            rows[selected + 1] = rows[selected];
            rows[selected] = held;
            return selected + 1;
        }

        // why the button for changing one row is switched off. null means it is on.
        public static string SingleRowOffNote(bool rowsRead, bool? eepromActive)
        {
            // only false blocks here; null, not yet known, falls through to the read check.
            if (eepromActive == false)
                return "Loading one row is off while the card uses its built-in table.";
            if (!rowsRead)
                return "Loading one row is off until the card's rows have been read once.";
            return null;
        }

        // what the result bar says after a load.
        public static string LoadResultText(ObleroObisLoadResult r)
        {
            if (r == null)
                throw new ArgumentNullException("r");

            if (!r.Verified)
            {
                // an unverified load with no mismatched rows is worded as the card not taking the
                // table into use.
                if (r.Mismatches.Count > 0)
                    return "The table was written, but " + N(r.Mismatches.Count)
                        + (r.Mismatches.Count == 1 ? " row reads" : " rows read")
                        + " back differently.";
                return "The table was written, but the card did not take it into use.";
            }

            if (r.Path == ObleroObisWritePath.SingleRow)
                return "Only row " + ScreenNumber.FromOne(r.RowIndex) + " was written and verified.";

            return "All " + N(r.RowsWritten) + " rows were written and verified.";
        }

        public static string RestoreResultText(ObleroObisLoadResult r)
        {
            if (r == null)
                throw new ArgumentNullException("r");

            if (!r.Verified)
                return LoadResultText(r);

            // the card's own row count after the restore is preferred; rows written stands in only
            // when no status came back.
            int total = (r.StatusAfter != null)
                ? r.StatusAfter.RowCount
                : r.RowsWritten;
            return "The previous table is back on the card (" + N(total) + " rows).";
        }

        // what the card in the hand says after a list was loaded, from the same status the load
        // came back with rather than a second read.
        public static string DeviceStatusText(int obisSource, ObleroObisStatus s)
        {
            if (s == null)
                return NotReadYet;
            // order matters: a source of 2 or a pending table wins over everything, and a built-in
            // table is reported before the error flag is looked at.
            if (obisSource == 2 || s.TablePending)
                return TablePendingText;
            if (obisSource != 1 || !s.EepromActive)
                return "Built-in table in use: " + N(s.RowCount) + " rows.";
            if (s.Error)
                return "Table in use: " + N(s.RowCount) + " rows. The card refused the last change.";
            return "Table in use: " + N(s.RowCount) + " rows, no errors.";
        }

        // which boxes the source panel ticks: every usable code.
        public static IList<bool> SelectAll(IList<ObleroDiscoveredCode> codes)
        {
            List<bool> ticked = new List<bool>();
            // one entry per code, null codes unticked, so indexes line up with the code list.
            if (codes != null)
                foreach (ObleroDiscoveredCode code in codes)
                    ticked.Add(code != null && code.Selectable);
            return ticked;
        }

        // what the list shows after each code: that it cannot be used, or that it has no value yet.
        public static string CodeTag(ObleroDiscoveredCode c)
        {
            if (c == null)
                return "";
            // unusable is checked first, so a code that is also without a value shows only this
            // tag.
            if (!c.Selectable)
                return NotUsableTag;
            // a selectable row whose value did not decode.
            if (!c.ValueHasDigits)
                return NoValueTag;
            return "";
        }

        // the code itself, or the raw code when it has none.
        public static string CodeText(ObleroDiscoveredCode c)
        {
            if (c == null)
                return "";
            return c.Code ?? c.RawCode ?? "";
        }

        // the codes the source panel's ticks name, in the order the meter sent them.
        // only usable codes count: an unusable one has nowhere to go in a table.
        public static IList<string> SelectedCodes(IList<ObleroDiscoveredCode> codes, IList<bool> selected)
        {
            List<string> kept = new List<string>();
            if (codes == null || selected == null)
                return kept;

            // ticks match codes by position and the shorter list sets the end; a ticked unusable
            // code is dropped.
            for (int i = 0; i < codes.Count && i < selected.Count; i++)
                if (selected[i] && codes[i] != null && codes[i].Selectable)
                    kept.Add(codes[i].Code);
            return kept;
        }

        public static string SelectedText(int selected, int limit)
        {
            return N(selected) + " of " + N(limit) + " selected";
        }

        // what the button says once something is selected, worded by count.
        public static string UseSelectedText(int n)
        {
            return n == 1 ? "Use 1 selected code" : "Use " + N(n) + " selected codes";
        }

        // what the header says once the listen has something to say.
        public static string CodesFoundText(int n)
        {
            return n == 1 ? "1 code found" : N(n) + " codes found";
        }

        // a time span in whole seconds, as seconds or minutes and seconds.
        public static string Duration(TimeSpan t)
        {
            // negative spans show as 0 and fractions are dropped: 59.9 s is "59 s", 90 s is "1 min
            // 30 s", 120 s is "2 min". there is no hours form, so 3700 s is "61 min 40 s".
            int s = (int)Math.Floor(Math.Max(0.0, t.TotalSeconds));
            if (s < 60)
                return N(s) + " s";

            return (s % 60) == 0
                ? N(s / 60) + " min"
                : N(s / 60) + " min " + N(s % 60) + " s";
        }

        // the title's counter: how far a listen has got and how long it may run.
        public static string ListenProgress(TimeSpan elapsed, TimeSpan max)
        {
            return Duration(elapsed) + " of " + Duration(max);
        }

        // the result bar after a measurement ends.
        public static string StoppedText(TimeSpan elapsed, ObleroTraceStopReason reason)
        {
            // only the time limit reads as a finished listen; every other reason reads as stopped.
            return reason == ObleroTraceStopReason.TimeLimit
                ? "Listening ended after " + Duration(elapsed) + "."
                : "Stopped after " + Duration(elapsed) + ".";
        }

        // what the result bar says about lines that went missing, or null when none did.
        public static string DropText(int dropped)
        {
            // zero or a negative count gives no text.
            if (dropped <= 0)
                return null;
            return (dropped == 1 ? "1 line" : N(dropped) + " lines")
                + " could not be shown. Listen again if a code you need is missing.";
        }

        public static bool CanListen(int? caps)
        {
            // an unread byte leaves listening on; RunDiscovery checks the byte again and reports
            // ListenUnsupported.
            return caps == null || ObleroCaps.HasTrace(caps.Value);
        }

        // restore is disabled until the card holds the search table and there is a backup
        // with a table to restore.
        public static bool NeedsFreshBackup(bool cardHasDiscoveryTable, ObleroObisBackup known)
        {
            return !cardHasDiscoveryTable || known == null;
        }

        public static bool CanRestore(bool cardHasDiscoveryTable, ObleroObisBackup backup)
        {
            return cardHasDiscoveryTable && backup != null && backup.Table != null;
        }

        // the header line that says the card may still be listening. null when there is nothing to
        // say: not a gen3 card, a listen still running, or no sign of a search table.
        public static string HeaderListenNote(bool cardHasDiscoveryTable, bool hintFromIdentity, bool gen3, bool listening)
        {
            // hintFromIdentity lets the note show for a card this run did not set listening, when
            // only its identity points that way.
            if (!gen3 || listening || !(cardHasDiscoveryTable || hintFromIdentity))
                return null;
            return ListeningLeftNote;
        }

        // does an EEPROM table this run did not start look like the listen's discovery table?
        // true when its row count matches the search table's.
        public static bool IdentityLooksLikeListen(int obisSource, int obisRows)
        {
            // only the row count is compared, so a user table of the same length matches too.
            return obisSource == 1
                && obisRows == ObleroObisTable.Discovery().Rows.Count;
        }

        // what the screen should say next, given where the run left the card.
        public static string AfterListenNote(bool cardHasDiscoveryTable, ObleroObisBackup backup)
        {
            if (!cardHasDiscoveryTable)
                return null;
            return CanRestore(cardHasDiscoveryTable, backup) ? LoadOrRestoreNote : LoadListNote;
        }

        // runs a measurement on the given device: checks it can listen, takes the backup,
        // writes the search table and listens.
        //
        // knownCaps is the capabilities byte the screen already read with this device, or
        // null to read it here.
        public static ObisDiscoveryRun RunDiscovery(ObleroDevice device, ObleroObisBackup known, ObleroTraceListenOptions options, Action<ObleroObisBackup> onBackup, Action onTableChanging, Action<ObleroDiscoveredCode> onNewCode, CancellationToken stop)
        {
            return RunDiscovery(device, null, known, options, onBackup, onTableChanging, onNewCode, stop);
        }

        public static ObisDiscoveryRun RunDiscovery(ObleroDevice device, int? knownCaps, ObleroObisBackup known, ObleroTraceListenOptions options, Action<ObleroObisBackup> onBackup, Action onTableChanging, Action<ObleroDiscoveredCode> onNewCode, CancellationToken stop)
        {
            if (device == null)
                throw new ArgumentNullException("device");

            ObisDiscoveryRun run = new ObisDiscoveryRun();

            // the byte the caller already has, or ask now.
            int caps;
            // CapsRead is set only when the byte was read here, so the caller can keep it for the
            // next run.
            if (knownCaps != null)
            {
                caps = knownCaps.Value;
            }
            else
            {
                caps = device.ReadDiagnostics().Caps;
                run.CapsRead = caps;
            }
            // an unsupported card returns before the backup or any write, so its table is
            // untouched.
            if (!ObleroCaps.HasTrace(caps))
            {
                run.ListenUnsupported = true;
                return run;
            }

            // the backup comes before anything replaces the table.
            run.Backup = known ?? device.ReadObisBackup();
            // onBackup fires for a reused backup too, on every run that gets this far.
            if (onBackup != null)
                onBackup(run.Backup);

            // letting go at the step before this one leaves the card exactly as it was found.
            if (stop.IsCancellationRequested)
                return run;

            // the rows go down before the listen.
            if (onTableChanging != null)
                onTableChanging();
            // past this point cancellation is left to the listen; an unverified write throws and
            // no run is returned.
            ObleroObisLoadResult load = device.WriteDiscoveryTable(null);
            run.DiscoveryTableWritten = true;
            if (!load.Verified)
                throw new InvalidOperationException("The card did not take the search table.");

            try
            {
                run.Result = new ObleroObisDiscovery(device).Run(options, onNewCode, stop);
            }
            catch
            {
                // the listen failed; ask the card to stop listening before passing the error on.
                CloseTrace(device);
                // the bare throw keeps the listen's own exception and stack; CloseTrace never
                // throws, so its failure cannot hide that error.
                throw;
            }
            return run;
        }

        // asks the card to stop listening, best effort.
        //
        // returns whether the ask reached the card, so a caller can repeat it once.
        public static bool CloseTrace(ObleroDevice device)
        {
            try
            {
                // every exception is caught, so this never throws; false only says the stop did
                // not get through.
                device.StopTrace();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // how many rows the table can hold once the meters are counted.
        //
        // 256 stored places and every meter needs its own copy of the list, with at most
        // 64 rows. an unread count (null) gets 64.
        public static int MaxRows(int? meters)
        {
            // a count below 1 gets the same 64 as an unread one.
            if (meters == null || meters.Value < 1)
                return 64;
            // integer division: 3 meters give 85, capped to 64; 5 give 51; 10 give 25.
            return Math.Min(64, 256 / meters.Value);
        }

        public static bool IsOverLimit(int rows, int? meters)
        {
            return rows > MaxRows(meters);
        }

        public static string LimitText(int rows, int? meters)
        {
            int max = MaxRows(meters);
            if (rows <= max)
                return null;

            // max drops below 64 only with 5 or more meters, so meters is never null when
            // meters.Value is read here.
            string fitting = (max < 64
                ? "With " + N(meters.Value) + " meters the table holds at most "
                : "The table holds at most ") +
                N(max) + " rows. Remove " + Rows(rows - max) + " to load it.";
            return fitting;
        }

        // one note per row: empty for most rows, "Same code as row N" for a row whose code an
        // earlier row already holds.
        public static IList<string> SameCodeNotes(IList<string> rows)
        {
            List<string> notes = new List<string>();
            if (rows == null)
                return notes;

            // the other half of a pair is not noted as an earlier copy.
            int[] partner = PairPartners(rows);

            // rows A,A,A: row 1 is row 0's partner and gets no note; row 2 has no partner, so it
            // gets a note naming row 0. only the first earlier match is named.
            for (int i = 0; i < rows.Count; i++)
            {
                string note = "";
                if (!string.IsNullOrEmpty(rows[i]))
                    for (int j = 0; j < i; j++)
                        // the pair's other half is said by the pair note instead.
                        if (j != partner[i] && string.Equals(rows[j], rows[i], StringComparison.Ordinal))
                        {
                            note = "Same code as row " + ScreenNumber.FromOne(j);
                            break;
                        }
                notes.Add(note);
            }
            return notes;
        }

        // how many rows differ from the base, counting the ones added or removed too.
        // the screen asks this to decide whether replacing the list would lose anything worth
        // a question.
        public static int ChangeCount(IList<string> baseRows, IList<string> rows)
        {
            int before = (baseRows == null) ? 0 : baseRows.Count;
            int now = (rows == null) ? 0 : rows.Count;

            int changes = 0;
            // rows are compared by position, not matched up: base A,B,C against X,A,B,C counts 4,
            // since every shifted row differs and the extra row counts too.
            for (int i = 0; i < Math.Max(before, now); i++)
            {
                if (i >= before || i >= now)
                    changes++;
                else if (!string.Equals(baseRows[i], rows[i], StringComparison.Ordinal))
                    changes++;
            }
            return changes;
        }

        public static string ReplaceQuestion(int changes)
        {
            return "Replace the list? It has " +
                (changes == 1 ? "1 change" : (N(changes) + " changes")) + " you made.";
        }

        // the comparison box's words.
        // null when the card's table was never read, so there is nothing to say.
        public static string CardDiffText(IList<string> cardRows, IList<string> rows)
        {
            if (cardRows == null)
                return null;
            // a null list against a read card counts every card row as changed.
            int n = ChangeCount(cardRows, rows);
            return n == 0 ? "Same as the card's table" : (Rows(n) + " changed from the card's table");
        }

        // the note that says only one row will be written, and which one. null when that is not
        // what the left button will do: the card's rows were not read, the card is on its
        // built-in table, or the write plan is not a single row.
        public static string SingleRowLoadText(IList<string> cardRows, bool? eepromActive, IList<string> rows)
        {
            // only a false eepromActive stops the note; an unknown one lets the write plan decide.
            if (cardRows == null || rows == null || rows.Count == 0 || eepromActive == false)
                return null;

            ObleroObisWritePlan plan = ObleroObisWritePlan.Choose(cardRows, true, new ObleroObisTable("LIST", rows));
            if (plan.Path != ObleroObisWritePath.SingleRow)
                return null;
            return "Only row " + ScreenNumber.FromOne(plan.RowIndex) + " changed, so only that row is sent.";
        }

        // true when more codes are selected than the table has rows.
        public static bool IsSelectionOver(int selected, int limit)
        {
            return selected > limit;
        }

        // which boxes select-all leaves ticked. only usable codes get one, up to the limit.
        public static IList<bool> SelectAll(IList<ObleroDiscoveredCode> codes, int limit)
        {
            List<bool> ticked = new List<bool>();
            if (codes == null)
                return ticked;

            int taken = 0;
            foreach (ObleroDiscoveredCode c in codes)
            {
                // usable codes are taken in the meter's order until the limit is reached; a limit
                // of 0 or less ticks nothing.
                bool tick = c != null && c.Selectable && taken < limit;
                if (tick)
                    taken++;
                ticked.Add(tick);
            }
            return ticked;
        }

        // what the select-all control says. with more codes than the limit it says how many
        // it will take, so the button does not promise what it will not do.
        public static string SelectAllLabel(int selectable, int limit)
        {
            return selectable <= limit
                ? "Select all"
                : "Select first " + N(limit);
        }

        // why the use button is off, or null when it is not.
        public static string UseBlockedText(int selected, int limit)
        {
            if (selected <= limit)
                return null;
            // 70 selected against 64 asks to clear 6 codes.
            return "The table holds at most " + N(limit) + " rows. Clear "
                + N(selected - limit) + (selected - limit == 1 ? " code" : " codes") + " to use them.";
        }

        // true when using the selection is something the card can accept.
        public static bool CanUseSelected(int selected, int limit)
        {
            // zero selected is off here, though UseBlockedText gives no reason for it.
            return selected > 0 && selected <= limit;
        }

        // true when another code can still be added.
        public static bool CanChooseMore(int selected, int limit)
        {
            return selected < limit;
        }

        // line under the source tabs: how many ready-made lists exist, and how many meters the
        // current list's row count fits.
        public static string ReadyListNote(int lists, int rows)
        {
            string note = N(lists) + " lists.";
            if (rows <= 0)
                return note;

            // 30 rows fit 256 / 30 = 8 meters; 20 rows give 12, shown as 10, the most MeterCountOf
            // accepts.
            int max = Math.Min(10, 256 / rows);
            return note + " " + N(rows) + (rows == 1 ? " row" : " rows")
                + "; fits " + N(max) + (max == 1 ? " meter." : " meters.");
        }

        // line under the table that says how many rows a kept read holds.
        public static string KeptRowsText(int rows)
        {
            return "The list still has the " + Rows(rows) + " from before listening.";
        }

        // the time of a read as hh:mm:ss.
        public static string ReadAtText(DateTime at)
        {
            return "read " + at.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        static readonly string Dot = " · ";
        static readonly string Times = " × ";

        // where each row's pair partner is, as an index, or -1 for a row with no pair.
        // both directions, so the two halves of a pair name each other.
        //
        // one adjacent pair at a time: a row that follows a pair with the same code does not
        // start a new pair.
        static int[] PairPartners(IList<string> rows)
        {
            int[] partner = new int[rows == null ? 0 : rows.Count];
            for (int i = 0; i < partner.Length; i++)
                partner[i] = -1;

            if (rows == null)
                return partner;

            // rows A,A,A,A give partners 1,0,-1,-1: rows 0 and 1 pair, row 2 is skipped because
            // row 1 already paired with the same code, and row 3 has nothing after it. empty rows
            // never pair.
            for (int i = 0; i + 1 < rows.Count; i++)
            {
                if (partner[i] >= 0 || string.IsNullOrEmpty(rows[i]))
                    continue;
                if (!string.Equals(rows[i], rows[i + 1], StringComparison.Ordinal))
                    continue;

                // the previous row already paired with the same code: this one is not a new pair.
                if (i > 0 && partner[i - 1] >= 0 && string.Equals(rows[i - 1], rows[i], StringComparison.Ordinal))
                    continue;

                partner[i] = i + 1;
                partner[i + 1] = i;
            }
            return partner;
        }

        // "row" / "rows" for a line the screen writes.
        private static string Rows(int n)
        {
            return n == 1 ? "1 row" : (N(n) + " rows");
        }

        static string N(int v)
        {
            return v.ToString(CultureInfo.InvariantCulture);
        }

        public static readonly string ListeningTitle = "Listening to the meter…";

        public static readonly IList<string> SourceNames = new List<string>
        {
            "Ready-made list",
            "Listen to the meter",
            "CSV file",
        }.AsReadOnly();
    }
}
