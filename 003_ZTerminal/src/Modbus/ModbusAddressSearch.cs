/*
 * Scans a range of Modbus unit addresses by reading one holding register from each, and collects
 * those that reply in any form. AddressSearchText turns the outcome into a short status line. Run
 * holds the master's response timeout at TimeoutMs for the scan and restores it afterwards. It
 * reports progress per address and can hand each hit to a callback, which may run more requests
 * before the scan moves on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace ZTerminal.Modbus
{
    public sealed class AddressSearchResult
    {
        public AddressSearchResult(IList<int> found, int checkedCount, bool stopped)
        {
            Found = found;
            Checked = checkedCount;
            Stopped = stopped;
        }

        public IList<int> Found { get; private set; }

        /// <summary>
        /// Number of addresses actually tried, which is less than the range when the scan was
        /// stopped.
        /// </summary>
        public int Checked { get; private set; }

        public bool Stopped { get; private set; }
    }

    public static class AddressSearchText
    {
        public static string Summary(AddressSearchResult r)
        {
            if (r == null)
            {
                return "";
            }
            // The stop count is given against LastAddress. Example: a scan stopped after 40 with
            // units 3 and 17 gives "Stopped after 40 of 247. Found 2 devices: 3, 17. Choose one."
            string stopped = r.Stopped ? "Stopped after " + r.Checked.ToString(CultureInfo.InvariantCulture) +
                " of " + ModbusAddressSearch.LastAddress.ToString(CultureInfo.InvariantCulture) + ". " : "";
            if (r.Found.Count == 0)
            {
                return stopped + "No device answered.";
            }
            if (r.Found.Count == 1)
            {
                return stopped + "Found unit id " + r.Found[0].ToString(CultureInfo.InvariantCulture) + ".";
            }
            var names = new List<string>();
            foreach (int unit in r.Found)
            {
                names.Add(unit.ToString(CultureInfo.InvariantCulture));
            }
            return stopped + "Found " + r.Found.Count.ToString(CultureInfo.InvariantCulture) +
                " devices: " + string.Join(", ", names.ToArray()) + ". Choose one.";
        }
    }

    /// Walk the unit addresses 1 to 247 and keep the ones that answer a read of one register.
    public static class ModbusAddressSearch
    {
        /// <summary>
        /// Per-address wait for a reply during the scan, much shorter than the master's default of
        /// 1000 ms.
        /// </summary>
        public const int TimeoutMs = 150;
        public const int FirstAddress = 1;
        public const int LastAddress = 247;

        public static AddressSearchResult Run(
            ModbusMaster master,
            ushort register,
            int first,
            int last,
            Action<int, int> progress,
            CancellationToken stop)
        {
            return Run(master, register, first, last, progress, stop, null);
        }

        /// found(unit, broken) fires as soon as a device answers, broken true when its reply
        /// was garbled, a second device taking the same address. The timeout is set back to
        /// TimeoutMs after each callback.
        public static AddressSearchResult Run(
            ModbusMaster master,
            ushort register,
            int first,
            int last,
            Action<int, int> progress,
            CancellationToken stop,
            Action<int, bool> found)
        {
            if (master == null)
            {
                throw new ArgumentNullException("master");
            }
            // The range is checked before the timeout is touched, so a bad range leaves the master
            // unchanged.
            if (first < FirstAddress || last > LastAddress || first > last)
            {
                throw new ArgumentOutOfRangeException("first", "Unit id must be 1..247.");
            }

            var answered = new List<int>();
            // span is the progress total. First 10 and last 20 give 11 calls to progress,
            // reporting 1 of 11 up to 11 of 11.
            int span = last - first + 1;
            int checkedCount = 0;
            bool stopped = false;

            int oldTimeout = master.ResponseTimeoutMs;
            master.ResponseTimeoutMs = TimeoutMs;
            try
            {
                for (int unit = first; unit <= last; ++unit)
                {
                    // Cancellation is checked before each address, so a read already under way
                    // finishes first. checkedCount excludes the address not started.
                    if (stop.IsCancellationRequested)
                    {
                        stopped = true;
                        break;
                    }

                    // 0 no reply, 1 answered, 2 answered but the reply did not make sense.
                    int state = 0;
                    try
                    {
                        // Only whether a reply arrives matters; the register value is discarded.
                        master.ReadHoldingRegisters((byte)unit, register, 1);
                        state = 1;
                    }
                    catch (ModbusNoReplyException)
                    {
                    }
                    catch (ModbusException)
                    {
                        // An exception reply is still a device at this address.
                        state = 1;
                    }
                    catch (ModbusFrameException)
                    {
                        // A garbled reply, possibly two devices on the same address.
                        state = 2;
                    }

                    if (state != 0)
                    {
                        answered.Add(unit);
                        if (found != null)
                        {
                            // The callback runs inside the scan, before progress is reported for
                            // this address.
                            found(unit, state == 2);
                            // The callback can leave its own timeout behind, hold ours.
                            master.ResponseTimeoutMs = TimeoutMs;
                        }
                    }

                    ++checkedCount;
                    if (progress != null)
                    {
                        progress(checkedCount, span);
                    }
                }
            }
            finally
            {
                // Restored even when a callback or the link throws; those exceptions still reach
                // the caller.
                master.ResponseTimeoutMs = oldTimeout;
            }

            return new AddressSearchResult(answered, checkedCount, stopped);
        }
    }
}
