using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ZTerminal.App.ViewModels
{
    /// <summary>
    /// One counter ready for display: label, value, change and note are
    /// plain text.
    /// </summary>
    public sealed class CounterRowViewModel
    {
        public CounterRowViewModel(CounterLine line, string tip)
        {
            if (line == null) throw new ArgumentNullException("line");

            Name = line.Info.Label;
            Value = line.ValueText;
            // Missing change or note becomes empty text, so it shows blank rather than null.
            Change = line.ChangeText ?? "";
            Note = line.Note ?? "";
            Severity = line.Severity;
            Tip = tip;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
        public string Change { get; private set; }
        public string Note { get; private set; }
        public CounterSeverity Severity { get; private set; }
        public string Tip { get; private set; }
    }

    /// <summary>
    /// One counter group with its title and rows.
    /// </summary>
    public sealed class CounterGroupViewModel
    {
        public CounterGroupViewModel(string title, IList<CounterRowViewModel> rows)
        {
            Title = title;
            Rows = rows;
        }

        public string Title { get; private set; }
        public IList<CounterRowViewModel> Rows { get; private set; }
    }

    public static class CounterRows
    {
        /// <summary>
        /// Rebuild <paramref name="target"/> from the given counter groups.
        /// <paramref name="tip"/> resolves the tooltip for a counter's
        /// Info.Index; pass null for no tooltips.
        /// </summary>
        public static void Fill(ObservableCollection<CounterGroupViewModel> target,
                                IList<CounterGroup> groups,
                                Func<int, string> tip)
        {
            if (target == null) throw new ArgumentNullException("target");
            if (groups == null) throw new ArgumentNullException("groups");

            // Clearing first means an empty groups list leaves the display empty; if a row throws
            // partway, target keeps the groups added so far.
            target.Clear();
            foreach (CounterGroup g in groups)
            {
                var rows = new List<CounterRowViewModel>(g.Lines.Count);
                foreach (CounterLine l in g.Lines)
                {
                    // The tip delegate runs once per line with its Info.Index; a null delegate
                    // leaves every Tip null.
                    rows.Add(new CounterRowViewModel(l,
                        tip == null ? null : tip(l.Info.Index)));
                }

                // A group is added only after its rows are built, so the view never sees it fill
                // row by row.
                target.Add(new CounterGroupViewModel(g.Title, rows));
            }
        }
    }
}
