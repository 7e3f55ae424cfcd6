using System;
using System.Collections.Generic;

namespace ZTerminal
{
    /// <summary>
    /// Which readers are using one connection, so a second one can wait its turn - or not need to.
    /// </summary>
    /// <remarks>
    /// Owners match by identity, and each owner may claim more than once; the line is free
    /// again when every claim has been released.
    /// </remarks>
    public sealed class LineClaims
    {
        /// <summary>
        /// Raised after a claim or release changes the answer.
        /// </summary>
        public event Action Changed;

        /// <summary>
        /// This uses the default comparer, so owners match by Equals and GetHashCode. A plain
        /// object matches only itself.
        /// </summary>
        private readonly Dictionary<object, int> counts = new Dictionary<object, int>();

        /// <summary>True while any owner holds the line.</summary>
        public bool IsBusy { get { return counts.Count > 0; } }

        /// <summary>True when somebody holds the line and is not <paramref name="asker"/>.</summary>
        public bool BusyFor(object asker)
        {
            foreach (object owner in counts.Keys)
            {
                // Object != is a reference comparison. A null asker therefore sees any holder as
                // busy.
                if (owner != asker) { return true; }
            }
            return false;
        }

        /// <summary>Adds one claim from <paramref name="owner"/>.</summary>
        public void Claim(object owner)
        {
            if (owner == null) { throw new ArgumentNullException("owner"); }
            int before;
            // The owner's first claim adds an entry, and repeats only raise its count.
            bool first = !counts.TryGetValue(owner, out before);
            counts[owner] = before + 1;
            // Changed fires only when an owner is added. Extra claims by the same owner stay
            // silent, but a second owner arriving still raises it.
            if (first) { Raise(); }
        }

        /// <summary>Removes one claim; ignored for an owner with none.</summary>
        public void Release(object owner)
        {
            if (owner == null) { throw new ArgumentNullException("owner"); }
            int held;
            if (!counts.TryGetValue(owner, out held)) { return; }
            // Only an owner's last release removes it and raises Changed.
            if (held > 1) { counts[owner] = held - 1; return; }
            counts.Remove(owner);
            Raise();
        }

        /// <summary>
        /// The local copy means a handler unsubscribing from another thread cannot null the field
        /// between the check and the call.
        /// </summary>
        private void Raise() { Action changed = Changed; if (changed != null) { changed(); } }
    }

    /// <summary>
    /// Runs a one-off on a link: claim it, hand the work to a runner, release it, and finish -
    /// however the work ended.
    /// </summary>
    /// <remarks>
    /// The release comes before the finish, so a finish that asks whether the line is busy
    /// no longer sees its own claim.
    /// </remarks>
    public static class LineJob
    {
        /// <summary>
        /// Claims, runs <paramref name="work"/>, and releases before <paramref name="onError"/>
        /// or <paramref name="onDone"/> is called. Releases once even if the work's
        /// continuation reports both success and error, and also when the runner throws.
        /// </summary>
        public static void Run(Action claim, Action release, Action<Action, Action<Exception>, Action> runner,
            Action work, Action<Exception> onError, Action onDone)
        {
            if (claim == null) { throw new ArgumentNullException("claim"); }
            if (release == null) { throw new ArgumentNullException("release"); }
            if (runner == null) { throw new ArgumentNullException("runner"); }

            bool released = false;
            Action releaseOnce = delegate
            {
                if (released) { return; }
                released = true;
                release();
            };

            // claim runs outside the try, so a claim that throws leaves nothing to release.
            claim();
            try
            {
                // Both continuations release before calling back, so onError and onDone see the
                // line already released.
                runner(work,
                    delegate(Exception ex) { releaseOnce(); if (onError != null) { onError(ex); } },
                    delegate { releaseOnce(); if (onDone != null) { onDone(); } });
            }
            catch
            {
                // A runner that throws synchronously releases and rethrows without calling
                // onError. releaseOnce stops a second release if it had already called back.
                releaseOnce();
                throw;
            }
        }
    }
}
