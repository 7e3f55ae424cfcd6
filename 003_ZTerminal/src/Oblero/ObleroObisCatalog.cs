/*
 * Finds the OBIS tables embedded in this assembly and hands them out by short name. Names scans
 * the manifest resources once under a lock and keeps those with the OBIS_ prefix and a .csv
 * ending. It then sorts the short names ordinally and caches them, and later calls return a
 * read-only view of that list. RawBytes and Load both check the name against Names, so an unknown
 * name is refused before any resource is opened.
 */
namespace ZTerminal.Oblero;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

/// <summary>
/// Lists the built-in OBIS tables, embedded as OBIS_*.csv resources, one
/// table per CSV. Cached after the first call.
/// </summary>
public static class ObleroObisCatalog
{
    public const string ResourcePrefix = "ZTerminal.Oblero.ObisLists.";
    public const string FilePrefix = "OBIS_";
    private static readonly object sync = new();
    private static List<string>? names;

    public static IList<string> Names
    {
        get
        {
            lock (sync)
            {
                // The check is for null, not for empty, so a scan that finds nothing is cached as
                // well and is not repeated.
                if (names == null)
                {
                    var found = new List<string>();
                    foreach (string resource in Assembly.GetExecutingAssembly().GetManifestResourceNames())
                    {
                        if (resource.StartsWith(ResourcePrefix + FilePrefix, StringComparison.Ordinal)
                            && resource.EndsWith(".csv", StringComparison.Ordinal))
                        {
                            // The prefix and ".csv" are stripped, so
                            // "ZTerminal.Oblero.ObisLists.OBIS_X.csv" lists as "X".
                            found.Add(resource.Substring(ResourcePrefix.Length + FilePrefix.Length,
                                resource.Length - ResourcePrefix.Length - FilePrefix.Length - 4));
                        }
                    }
                    found.Sort(StringComparer.Ordinal);
                    names = found;
                }
                return names.AsReadOnly();
            }
        }
    }

    /// <summary>The raw CSV bytes of a built-in table.</summary>
    public static byte[] RawBytes(string name)
    {
        if (string.IsNullOrEmpty(name) || !Names.Contains(name))
            throw new ArgumentException($"No built-in list named \"{name}\".");
        using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourcePrefix + FilePrefix + name + ".csv")!;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    public static ObleroObisTable Load(string name)
    {
        // The table is named with the OBIS_ prefix put back, and its bytes are read as UTF-8.
        return ObleroObisTable.ParseCsv(FilePrefix + name, Encoding.UTF8.GetString(RawBytes(name)));
    }
}
