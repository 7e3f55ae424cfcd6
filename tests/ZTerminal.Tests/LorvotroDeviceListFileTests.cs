/*
 * Saves a LorvotroDeviceList to .xlsx and loads it again, and loads a hand-written .csv. The
 * checks are that hex fields keep their width and key, and that a row that cannot be parsed is
 * dropped and reported by its line number in problems.
 */
using ZTerminal.Lorvotro;

namespace ZTerminal.Tests;

public class LorvotroDeviceListFileTests
{
    /// <summary>
    /// A new GUID per call keeps tests from sharing one temp file.
    /// </summary>
    static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), "zt-" + Guid.NewGuid().ToString("N") + extension);

    [Fact]
    public void ListSavedAsXlsxLoadsAgainWithLeadingZeros()
    {
        LorvotroDeviceList list = new LorvotroDeviceList();
        list.Entries.Add(new LorvotroDeviceEntry { ManufacturerId = 0x0477, DeviceId = 0x00012345, Version = 1, DeviceType = 7, AesKey = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray(), PacketCount = 3 });
        // The second entry has no key and no packet count, so the round trip covers empty fields
        // as well.
        list.Entries.Add(new LorvotroDeviceEntry { ManufacturerId = 0x2C2D, DeviceId = 0x87654321, Version = 0x40, DeviceType = 4 });
        string path = TempFile(".xlsx");
        list.Save(path);

        LorvotroDeviceList back = LorvotroDeviceList.Load(path, out List<string> problems);

        Assert.Empty(problems);
        Assert.Equal(2, back.Count);
        // DeviceIdText must come back as eight hex digits, so the saved cell must not lose the
        // leading zeros of 0x00012345.
        Assert.Equal("0x00012345", back.Entries[0].DeviceIdText);
        Assert.Equal(0x0477, back.Entries[0].ManufacturerId);
        Assert.Equal(list.Entries[0].AesKeyText, back.Entries[0].AesKeyText);
        Assert.Equal(3, back.Entries[0].PacketCount);
        Assert.Equal(0x87654321u, back.Entries[1].DeviceId);
        Assert.Equal(0x40, back.Entries[1].Version);
    }

    [Fact]
    public void ListLoadsFromCsvAndNamesBadLines()
    {
        string path = TempFile(".csv");
        File.WriteAllText(path, "Manufacturer ID,Device ID,Version,Type\r\n0x0477,0x00012345,1,7\r\n0x0477,zz,1,7\r\n");

        LorvotroDeviceList list = LorvotroDeviceList.Load(path, out List<string> problems);

        Assert.Equal(1, list.Count);
        Assert.Equal(0x00012345u, list.Entries[0].DeviceId);
        Assert.Single(problems);
        Assert.StartsWith("line 3:", problems[0]);
    }
}
