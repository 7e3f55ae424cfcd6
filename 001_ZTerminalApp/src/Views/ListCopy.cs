using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using ZTerminal.Terminal;

namespace ZTerminal.App.Views
{
    /* Copy and a copy-all for a log list.
     *
     * An attached property for a ListBox: attach with views:ListCopy.Enabled="True";
     * it wires the rest. Ctrl+C and the menu copy the selected rows; the menu also
     * carries a copy-all that takes the whole view, filter and all. Copied as plain
     * text lines. A failure is a floating tip by the list and a beep - never a dialog.
     *
     * A write the clipboard refuses is retried a few times before anything is said.
     * If the clipboard is being held, the owning application is named in the message.
     */
    public static class ListCopy
    {
        /// <summary>
        /// Together with GapMs, this sets how long a refused write is retried before the failure
        /// tip appears.
        /// </summary>
        const int TriesOnRefusal = 3;
        const int GapMs = 250;

        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(ListCopy),
                new PropertyMetadata(false, OnEnabledChanged));

        public static void SetEnabled(DependencyObject element, bool value)
        {
            element.SetValue(EnabledProperty, value);
        }

        public static bool GetEnabled(DependencyObject element)
        {
            return (bool)element.GetValue(EnabledProperty);
        }

        static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ListBox list = d as ListBox;
            // Only a false-to-true change wires the list, so its bindings and menu are added once.
            // Targets that are not a ListBox are ignored.
            if (list == null || !(bool)e.NewValue || (bool)e.OldValue) return;

            // Extended lets Shift and Ctrl clicks pick several rows to copy.
            list.SelectionMode = SelectionMode.Extended;

            list.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy,
                (s, a) =>
                {
                    CopySelected(list);
                    // Handled stops the copy from also running in an ancestor's binding.
                    a.Handled = true;
                },
                (s, a) =>
                {
                    // With nothing selected the command reports unavailable, so Ctrl+C does
                    // nothing.
                    a.CanExecute = list.SelectedItems.Count > 0;
                    a.Handled = true;
                }));

            MenuItem copy = new MenuItem { Header = "Copy", InputGestureText = "Ctrl+C" };
            copy.Click += (s, a) => CopySelected(list);
            MenuItem copyAll = new MenuItem { Header = "Copy all" };
            copyAll.Click += (s, a) => CopyAll(list);

            ContextMenu menu = new ContextMenu();
            menu.Items.Add(copy);
            menu.Items.Add(copyAll);
            // Enabled states are set on each opening, because the selection and row count change
            // between openings.
            menu.Opened += (s, a) =>
            {
                copy.IsEnabled = list.SelectedItems.Count > 0;
                copyAll.IsEnabled = list.Items.Count > 0;
            };
            // Replaces any context menu the list already had.
            list.ContextMenu = menu;

            /* A single selected row is scrolled into view.
             */
            list.SelectionChanged += (s, a) =>
            {
                // Only a single selection scrolls, so extending a range does not jump the view.
                // Bubbled changes from nested selectors are ignored.
                if (ReferenceEquals(a.OriginalSource, list)
                    && list.SelectedItems.Count == 1
                    && list.SelectedItem != null)
                    list.ScrollIntoView(list.SelectedItem);
            };
        }

        /* The selected rows, copied in the order the list shows them, not the order
         * they were picked.
         */
        static void CopySelected(ListBox list)
        {
            // SelectedItems is in pick order; mapping each item to its index and sorting gives
            // screen order. IndexOf returns the first equal item, and an item not found (-1) is
            // dropped.
            List<int> indices = new List<int>(list.SelectedItems.Count);
            foreach (object item in list.SelectedItems)
            {
                int i = list.Items.IndexOf(item);
                if (i >= 0) indices.Add(i);
            }
            indices.Sort();

            List<string> lines = new List<string>(indices.Count);
            foreach (int i in indices)
                lines.Add(Convert.ToString(list.Items[i], CultureInfo.InvariantCulture));

            // When no rows are left, the clipboard is not touched and keeps its old contents.
            if (lines.Count > 0)
                SetClipboard(list, TextLines.Join(lines));
        }

        /* Copy-all takes the whole view as the asker sees it - the filter and any sort
         * that has run - and copies every row, selected or not.
         */
        static void CopyAll(ListBox list)
        {
            List<string> lines = new List<string>(list.Items.Count);
            foreach (object item in list.Items)
                lines.Add(Convert.ToString(item, CultureInfo.InvariantCulture));

            if (lines.Count > 0)
                SetClipboard(list, TextLines.Join(lines));
        }

        static void SetClipboard(ListBox list, string text)
        {
            int tries;
            // The wait passed in is Thread.Sleep, which blocks the calling thread, here the UI
            // thread.
            if (CopyRetry.Run(
                    () => TrySet(text),
                    ms => System.Threading.Thread.Sleep(ms),
                    TriesOnRefusal, GapMs, out tries))
                return;

            // Reached only when every try was refused.
            SystemSounds.Beep.Play();
            ShowFailure(list, CopyRetry.FailureMessage(ClipboardHolder()));
        }

        static bool TrySet(string text)
        {
            try
            {
                /* SetDataObject with copy set, so the text stays on the clipboard
                 * after the app exits.
                 */
                Clipboard.SetDataObject(text, true);
                return true;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                return false;
            }
        }

        /* A tip by the list rather than a MessageBox, closed after three seconds.
         * AutomationId lets UI tests find it.
         */
        static void ShowFailure(ListBox list, string message)
        {
            ToolTip tip = new ToolTip
            {
                Content = message,
                PlacementTarget = list,
                Placement = PlacementMode.Bottom,
                StaysOpen = true
            };
            AutomationProperties.SetAutomationId(tip, "CopyFailedTip");
            tip.IsOpen = true;

            // Each failure gets its own tip and timer, and the timer stops itself after its first
            // tick.
            DispatcherTimer close = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            close.Tick += (s, a) => { close.Stop(); tip.IsOpen = false; };
            close.Start();
        }

        /* Who owns the clipboard, by process name - or empty when nobody identifiable
         * holds it. ArgumentException is what GetProcessById raises for a pid that has
         * nothing running under it; InvalidOperationException and Win32Exception come
         * from a process whose name cannot be read.
         */
        static string ClipboardHolder()
        {
            try
            {
                IntPtr owner = NativeMethods.GetOpenClipboardWindow();
                // Zero means no window has the clipboard open, so no holder is named.
                if (owner == IntPtr.Zero) return "";

                uint pid;
                NativeMethods.GetWindowThreadProcessId(owner, out pid);
                // A pid of 0 means the owning process could not be found.
                if (pid == 0) return "";

                using (Process p = Process.GetProcessById((int)pid))
                    return p.ProcessName;
            }
            catch (ArgumentException) { return ""; }
            catch (InvalidOperationException) { return ""; }
            catch (Win32Exception) { return ""; }
        }

        static class NativeMethods
        {
            [DllImport("user32.dll")]
            internal static extern IntPtr GetOpenClipboardWindow();
            [DllImport("user32.dll")]
            internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        }
    }
}
