using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ZTerminal.Terminal;

namespace ZTerminal.App.ViewModels
{
    /* The re-read on a timer, for the panes that do a fixed read against a device the
     * user keeps watching. The cadence decisions live in AutoRefresh; this is the
     * binding and the status wording around it.
     */
    public sealed class AutoRefreshViewModel : ObservableObject
    {
        readonly AutoRefresh core;
        readonly Action read;

        public AutoRefreshViewModel(TimeSpan interval, Action read)
        {
            core = new AutoRefresh(interval);
            this.read = read;
        }

        public bool IsOn
        {
            get { return core.On; }
            set
            {
                // Setting the current value again does nothing, so no restart and no events
                // follow.
                if (value == core.On) return;
                // Start is given the local time at which auto refresh was switched on.
                if (value) core.Start(DateTime.Now);
                else core.Stop();
                OnPropertyChanged("IsOn");
                if (IsOnChanged != null) IsOnChanged();
            }
        }

        /* Raised when IsOn is set and when auto refresh stops or a read finishes, so
         * the owner can update its own copy of the state.
         */
        public event Action IsOnChanged;

        public string IntervalText { get { return core.IntervalText; } }
        public string LastReadText { get { return core.LastReadText; } }

        /* One polling turn, returning a line for the status bar or "" when there is
         * nothing to say.
         */
        public string Tick(DateTime now, bool visible, bool linked, bool busy)
        {
            AutoRefreshStep step = core.Next(now, visible, linked, busy);
            // The read is called only on a Read step; every other step just reports.
            if (step == AutoRefreshStep.Read)
            {
                try
                {
                    read();
                    // A read that returns is not marked finished here; the owner does that through
                    // Finished.
                    return "";
                }
                catch (Exception e)
                {
                    /* The bar names the exception type and message, and says so when
                     * auto refresh stopped because of it.
                     */
                    string detail = Finished(false);
                    // For example: "auto refresh: TimeoutException: <message> - Auto refresh
                    // stopped: the read failed."
                    return "auto refresh: " + e.GetType().Name + ": " + e.Message
                        + (detail.Length > 0 ? " - " + detail : "");
                }
            }

            // Both stop steps raise the change events so the toggle shows off; other steps are
            // silent.
            if (step == AutoRefreshStep.StoppedNoLink || step == AutoRefreshStep.StoppedHidden)
            {
                Changed();
                return AutoRefresh.StopText(step);
            }

            return "";
        }

        /* The read came back. Returns the wording to set, or "".
         */
        public string Finished(bool ok)
        {
            // core.Finished reports whether this outcome turned auto refresh off.
            bool stopped = core.Finished(DateTime.Now, ok);
            Changed();
            return stopped ? "Auto refresh stopped: the read failed." : "";
        }

        /* A read the user asked for; the last-read stamp is taken now.
         */
        public void ReadByHand() { core.ReadByHand(DateTime.Now); OnPropertyChanged("LastReadText"); }

        public void NotStarted() { core.NotStarted(); }

        public bool Reading { get { return core.Reading; } }

        void Changed()
        {
            OnPropertyChanged("IsOn");
            OnPropertyChanged("LastReadText");
            if (IsOnChanged != null) IsOnChanged();
        }
    }
}
