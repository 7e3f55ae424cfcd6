using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace ZTerminal
{
    /// <summary>
    /// Hands line errors to subscribers. Errors raised while nobody is subscribed are counted
    /// by kind and replayed to the next handler that is added.
    /// </summary>
    public sealed class LineErrorRelay
    {
        private readonly object gate = new object();
        /// <summary>
        /// Kept errors are keyed by numeric kind, so replay runs in ascending kind order, not
        /// arrival order.
        /// </summary>
        private readonly SortedDictionary<int, int> early = new SortedDictionary<int, int>();
        private Action<SerialError> handlers;

        /// <summary>Subscribes <paramref name="handler"/> and replays what arrived before anyone listened.</summary>
        public void Add(Action<SerialError> handler)
        {
            // A null handler is ignored and does not take the kept errors.
            if (handler == null) { return; }
            List<KeyValuePair<int, int>> replay = null;
            lock (gate)
            {
                handlers += handler;
                if (early.Count > 0)
                {
                    // The snapshot and clear happen under the lock, so the kept errors go to
                    // exactly one new subscriber.
                    replay = new List<KeyValuePair<int, int>>(early);
                    early.Clear();
                }
            }
            if (replay == null) { return; }
            foreach (KeyValuePair<int, int> entry in replay)
            {
                // Replay goes only to the handler just added, one call per kept error, and runs
                // outside the lock. Three kept Frame errors give three calls.
                for (int i = 0; i < entry.Value; i++) { handler((SerialError)entry.Key); }
            }
        }

        /// <summary>Unsubscribes <paramref name="handler"/>.</summary>
        public void Remove(Action<SerialError> handler)
        {
            lock (gate) { handlers -= handler; }
        }

        /// <summary>Delivers <paramref name="kind"/>, or keeps it for later when nobody is subscribed.</summary>
        public void Raise(SerialError kind)
        {
            Action<SerialError> current;
            lock (gate)
            {
                // Errors are kept only while nobody at all is subscribed. The handler runs outside
                // the lock on the snapshot taken here.
                current = handlers;
                if (current == null)
                {
                    int count;
                    early.TryGetValue((int)kind, out count);
                    early[(int)kind] = count + 1;
                    return;
                }
            }
            current(kind);
        }

        /// <summary>Forgets errors kept for a later subscriber.</summary>
        public void ClearEarly()
        {
            lock (gate) { early.Clear(); }
        }
    }
}
