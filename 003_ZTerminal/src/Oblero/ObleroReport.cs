using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZTerminal.Oblero
{
    /// <summary>How a listed condition is judged.</summary>
    public enum ReportSeverity { Green, Yellow, Red }

    /// <summary>One finding in the report: a severity and the sentence the screens already show.</summary>
    public sealed class ReportFinding
    {
        public ReportFinding(ReportSeverity severity, string text)
        {
            Severity = severity;
            Text = text ?? "";
        }

        public ReportSeverity Severity { get; private set; }
        public string Text { get; private set; }
    }

    /// <summary>
    /// One state read's diagnostic report, in readable form and as JSON, with the
    /// reading ORDER kept so the text and the JSON agree block for block. Findings carry the
    /// judgement the screens already show. No widgets and no runtime state: the tab builds it
    /// from values it already holds, which is what lets the report be saved more than once.
    /// </summary>
    public sealed class ObleroReport
    {
        /// <summary>
        /// A list, not a dictionary, so sections and lines come out in the order they were added.
        /// The same key can appear twice in a section.
        /// </summary>
        readonly List<KeyValuePair<string, List<KeyValuePair<string, string>>>> sections
            = new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();
        readonly List<ReportFinding> findings = new List<ReportFinding>();

        public ObleroReport(string device)
        {
            Device = device ?? "";
            // Local time, which Stamp writes with no zone or offset.
            Started = DateTime.Now;
        }

        public string Device { get; private set; }
        public DateTime Started { get; private set; }
        public DateTime? Finished { get; private set; }
        public IList<ReportFinding> Findings { get { return findings.AsReadOnly(); } }

        /// <summary>True when any finding is Red.</summary>
        public bool HasRed
        {
            get
            {
                foreach (var finding in findings)
                    if (finding.Severity == ReportSeverity.Red) return true;
                return false;
            }
        }

        /// <summary>
        /// One fact, in reading order; sections keep their first occurrence, and each call
        /// adds a line to its section.
        /// </summary>
        public void Add(string section, string key, string value)
        {
            List<KeyValuePair<string, string>> target = null;
            // Section names match exactly and case-sensitively, so "Health" and "health" become
            // two sections.
            foreach (var found in sections)
                if (found.Key == section) { target = found.Value; break; }
            if (target == null)
            {
                target = new List<KeyValuePair<string, string>>();
                sections.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(section, target));
            }
            // A null key or value becomes an empty string, so neither output form has to handle
            // null.
            target.Add(new KeyValuePair<string, string>(key ?? "", value ?? ""));
        }

        /// <summary>Convenience: numbers and flags become text the same way in both forms.</summary>
        public void Add(string section, string key, object value)
        {
            // Uses the invariant culture, so 1.5 is written "1.5" and true is written "True"
            // whatever the machine locale.
            Add(section, key, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public void Green(string text) { findings.Add(new ReportFinding(ReportSeverity.Green, text)); }
        public void Yellow(string text) { findings.Add(new ReportFinding(ReportSeverity.Yellow, text)); }
        public void Red(string text) { findings.Add(new ReportFinding(ReportSeverity.Red, text)); }

        public void Finish()
        {
            Finished = DateTime.Now;
        }

        /// <summary>The same report as text for the terminal and file; columns line up inside a section.</summary>
        public string ToText()
        {
            var text = new StringBuilder();
            text.Append("OBLERO report - ").Append(Device).Append('\n');
            text.Append("started  ").Append(Stamp(Started)).Append('\n');
            if (Finished.HasValue) text.Append("finished ").Append(Stamp(Finished.Value)).Append('\n');
            text.Append('\n');
            foreach (var section in sections)
            {
                text.Append("== ").Append(section.Key).Append(" ==\n");
                // The width is the longest key in this section only, so columns line up within a
                // section, not across the report.
                int width = 0;
                foreach (var pair in section.Value)
                    width = Math.Max(width, pair.Key.Length);
                foreach (var pair in section.Value)
                    text.Append("  ").Append(pair.Key.PadRight(width)).Append("  ").Append(pair.Value).Append('\n');
                text.Append('\n');
            }
            text.Append("== findings ==\n");
            // An empty findings list still prints its heading.
            if (findings.Count == 0) text.Append("  (none)\n");
            foreach (var finding in findings)
                text.Append("  ").Append(Tag(finding.Severity)).Append("  ").Append(finding.Text).Append('\n');
            return text.ToString();
        }

        /// <summary>
        /// The same report as JSON: objects keep reading order, keys are the text form's
        /// keys — one vocabulary for both.
        /// </summary>
        public string ToJson()
        {
            var json = new StringBuilder();
            json.Append("{\n");
            json.Append("  \"device\": ").Append(Quote(Device)).Append(",\n");
            json.Append("  \"started\": ").Append(Quote(Stamp(Started))).Append(",\n");
            // An unfinished report writes JSON null instead of leaving the field out.
            json.Append("  \"finished\": ").Append(Finished.HasValue ? Quote(Stamp(Finished.Value)) : "null").Append(",\n");
            // red repeats HasRed so a reader need not scan the findings.
            json.Append("  \"red\": ").Append(HasRed ? "true" : "false").Append(",\n");
            json.Append("  \"sections\": {\n");
            for (int i = 0; i < sections.Count; i++)
            {
                json.Append("    ").Append(Quote(sections[i].Key)).Append(": {\n");
                var pairs = sections[i].Value;
                for (int k = 0; k < pairs.Count; k++)
                {
                    json.Append("      ").Append(Quote(pairs[k].Key)).Append(": ").Append(Quote(pairs[k].Value));
                    // No comma follows the last pair, because JSON allows no trailing commas.
                    json.Append(k < pairs.Count - 1 ? ",\n" : "\n");
                }
                json.Append("    }").Append(i < sections.Count - 1 ? ",\n" : "\n");
            }
            json.Append("  },\n");
            json.Append("  \"findings\": [\n");
            for (int i = 0; i < findings.Count; i++)
            {
                // Severity names go out in lowercase: "green", "yellow", "red".
                json.Append("    {\"severity\": ").Append(Quote(findings[i].Severity.ToString().ToLowerInvariant()))
                    .Append(", \"text\": ").Append(Quote(findings[i].Text)).Append("}");
                json.Append(i < findings.Count - 1 ? ",\n" : "\n");
            }
            json.Append("  ]\n");
            json.Append("}\n");
            return json.ToString();
        }

        static string Tag(ReportSeverity severity)
        {
            switch (severity)
            {
                // Each tag is six characters wide so the finding texts line up.
                case ReportSeverity.Red: return "RED   ";
                case ReportSeverity.Yellow: return "YELLOW";
                default: return "GREEN ";
            }
        }

        static string Stamp(DateTime t)
        {
            // 24-hour clock to the second, in the invariant culture.
            return t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>JSON string literal (escapes for quote, backslash and control characters).</summary>
        public static string Quote(string s)
        {
            var value = new StringBuilder("\"");
            string text = s ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                switch (ch)
                {
                    case '"': value.Append("\\\""); break;
                    case '\\': value.Append("\\\\"); break;
                    case '\n': value.Append("\\n"); break;
                    case '\r': value.Append("\\r"); break;
                    case '\t': value.Append("\\t"); break;
                    default:
                        if (ch < 0x20) value.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                        else value.Append(ch);
                        break;
                }
            }
            return value.Append('"').ToString();
        }
    }
}
