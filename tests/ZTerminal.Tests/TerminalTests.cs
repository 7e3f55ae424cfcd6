/*
 * Drives TerminalSession end to end over simulated devices and a loopback TCP link: typed hex and
 * text lines, frame lists from CSV, XLSX and text files, Lorvotro wM-Bus TX framing, the received
 * buffer and its search helpers, capture to a file, the session log as text, and refused or
 * periodic sends. The nested Bench connects a session to its links and turns its events into
 * blocking collections. Each test can then send and wait, with a timeout, for what the session
 * reports from its reader threads. Temporary files get unique names so that runs do not collide.
 */
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using ZTerminal.Modbus;
using ZTerminal.Sim;
using ZTerminal.Terminal;

namespace ZTerminal.Tests;

public class TerminalTests
{
    /// <summary>
    /// A Modbus RTU read-holding-registers request to unit 1 for one register at 0x80. The
    /// simulated card answers with value 1.
    /// </summary>
    const string ReadAddress = "0x01 03 00 80 00 01 85 E2";

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so the name is unique and safe to use as
    /// a file name.
    /// </summary>
    static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), "zt-" + Guid.NewGuid().ToString("N") + extension);

    /// <summary>
    /// Builds the same kind of one-register read for any register, as spaced hex, so it can be
    /// typed or written into frame-list files.
    /// </summary>
    static string Frame(ushort register) => SessionLog.Hex(ModbusRequest.Rtu(1, ModbusRequest.ReadHoldingRegisters(register, 1)));

    /// <summary>A session over open links as ConnectionViewModel builds it, with what it reports collected.</summary>
    sealed class Bench : IDisposable
    {
        public readonly SessionLog Log = new SessionLog();
        public readonly List<ILink> Links;
        public readonly TerminalSession Session;
        /// <summary>
        /// The session raises its events on its own threads. Blocking collections let those threads
        /// add while the test thread takes with a timeout.
        /// </summary>
        public readonly BlockingCollection<ReceivedChunk> Received = new();
        public readonly BlockingCollection<ReceivedChunk> Sent = new();
        public readonly BlockingCollection<string> Lost = new();
        public int Finished;

        public Bench(params ILink[] links)
        {
            Links = new List<ILink>(links);
            Session = new TerminalSession(Links, Log);
            Session.Received += Received.Add;
            Session.Sent += Sent.Add;
            // Interlocked is used because SendFinished is raised from the session's send thread,
            // not the test thread.
            Session.SendFinished += () => Interlocked.Increment(ref Finished);
            Session.LinkLost += (name, reason) => Lost.Add(name);
        }

        public static Bench Oblero(out SimulatedObleroV2 device)
        {
            device = new SimulatedObleroV2();
            return new Bench(new StreamLink("sim", new SimulatedObleroStream(device)));
        }

        public ReceivedChunk Next()
        {
            // The 3-second timeout makes a missing reply fail with a message instead of hanging
            // the run.
            Assert.True(Received.TryTake(out ReceivedChunk chunk, 3000), "nothing arrived");
            return chunk;
        }

        public void SendAndWait(SendPlan plan)
        {
            // Taking the count before sending means a SendFinished left over from an earlier send
            // is not taken as this one finishing.
            int before = Finished;
            Session.Send(plan);
            Assert.True(SpinWait.SpinUntil(() => Finished > before, 3000), "the send did not finish");
        }

        public void Dispose()
        {
            // The order matters: stop sending, dispose, wait up to two read slices for the reader
            // threads to leave, and only then close the links under them.
            Session.Stop();
            Session.Dispose();
            Assert.True(Session.WaitForReaders(2 * Session.ReadSliceMs));
            foreach (ILink link in Links) link.Close();
        }
    }

    [Fact]
    public void TypedHexAndTextLinesReachTheDeviceAndTheRepliesArrive()
    {
        using (Bench bench = Bench.Oblero(out _))
        {
            SendPlan plan = SendPlan.FromText(ReadAddress);
            bench.SendAndWait(plan);
            Assert.Equal("01 03 02 00 01 79 84", SessionLog.Hex(bench.Next().Data));
            // Counter goes up by one for each frame sent.
            Assert.Equal(1, bench.Session.Counter);
        }

        using (Bench bench = new Bench(new StreamLink("lorvotro", new SimulatedLorvotroStream(new SimulatedLorvotro()))))
        {
            SendPlan plan = SendPlan.FromText("at+ab config DeviceName");
            plan.Mode = LineMode.Text;
            // The LineEnd value is the position of "CRLF" in LineEndNames, so the enum has to
            // follow the order of that array.
            plan.LineEnd = (LineEnd)Array.IndexOf(SendPlan.LineEndNames, "CRLF");
            bench.SendAndWait(plan);
            Assert.Equal("\r\nDeviceName=LORVOTRO-BT43H\r\n", System.Text.Encoding.ASCII.GetString(bench.Next().Data));
        }

        // History as TerminalViewModel records it: the same line again leaves nothing to save.
        SendHistory history = new SendHistory();
        Assert.True(history.Add(ReadAddress));
        // A second identical line is not added, so history records each line only once in a row.
        Assert.False(history.Add(ReadAddress));
    }

    [Fact]
    public void FrameListFromCsvAndFromXlsxSheetIsSent()
    {
        string csv = TempFile(".csv");
        // The heading row names column 2 "Frame", and the other columns carry a number and a note.
        File.WriteAllText(csv, "No,Note,Frame\r\n1,address," + Frame(0x80) + "\r\n2,read period," + Frame(0x81) + "\r\n");
        string xlsx = TempFile(".xlsx");
        List<string[]> rows = new List<string[]>();
        foreach (ushort register in new ushort[] { 0x80, 0x81 })
        {
            string[] row = Enumerable.Repeat("", 10).ToArray();
            row[0] = register.ToString();
            // The sheet puts the register number in column A and the frame in column J (index 9),
            // written with 0x and no spaces.
            row[9] = "0x" + Frame(register).Replace(" ", "");
            rows.Add(row);
        }
        File.WriteAllBytes(xlsx, SpreadsheetWriter.WriteSingleSheet("Frames", rows));

        using (Bench bench = Bench.Oblero(out _))
        {
            SendPlan fromCsv = SendPlan.FromFile(csv, 0, -1);
            Assert.Equal(2, fromCsv.FileReport.ColumnUsed); // the "Frame" heading decides
            SendPlan fromSheet = SendPlan.FromFile(xlsx, 0, -1);
            Assert.Equal("Frames", fromSheet.FileReport.SheetNames[0]);
            Assert.Equal(9, fromSheet.FileReport.ColumnUsed); // J, not the numbers in A
            foreach (SendPlan plan in new[] { fromCsv, fromSheet })
            {
                bench.SendAndWait(plan);
                // Only the first five bytes are compared, which skips the CRC. Register 0x80
                // answers 1 and 0x81 answers 5.
                Assert.Equal("01 03 02 00 01", SessionLog.Hex(bench.Next().Data).Substring(0, 14));
                Assert.Equal("01 03 02 00 05", SessionLog.Hex(bench.Next().Data).Substring(0, 14));
            }
        }
    }

    [Fact]
    public void LineSentAsLorvotroWmBusTxFrame()
    {
        SimulatedLorvotro module = new SimulatedLorvotro();
        using (Bench bench = new Bench(new StreamLink("lorvotro", new SimulatedLorvotroStream(module))))
        {
            SendPlan plan = SendPlan.FromText("0x09 44 01 06 22 55 48 04 05 07");
            plan.LineEnd = LineEnd.CrLf;
            plan.Frame = SendFrame.LorvotroWmBusTx;
            plan.LorvotroTxMode = 0x02;
            plan.LorvotroTxPowerDbm = 10;
            bench.SendAndWait(plan);

            string sent = SessionLog.Hex(bench.Sent.Take().Data);
            // The frame is wrapped in C0 bytes, and the TX mode 0x02 and 10 dBm (0x0A) appear
            // before the payload.
            Assert.StartsWith("C0 09 31 02 0A 44 01 06 22 55 48 04 05 07 ", sent);
            Assert.EndsWith(" C0", sent); // no line end after the frame
            // The module took it as one whole frame with a good CRC; it does not answer SEND_DATA.
            Assert.Equal(0, module.BadCrcFrames);
            Assert.Equal(1, module.UnknownRequests);
        }
    }

    [Fact]
    public void WhatArrivedIsFormattedAndFound()
    {
        // Capacity 2: of the three replies added, the first is dropped and the other two stay
        // oldest first.
        ReceivedBuffer buffer = new ReceivedBuffer(2);
        using (Bench bench = Bench.Oblero(out _))
        {
            foreach (string line in new[] { ReadAddress, "0x" + Frame(0x81), ReadAddress })
            {
                bench.SendAndWait(SendPlan.FromText(line));
                buffer.Add(bench.Next(), true);
            }
        }

        // The buffer keeps as many lines as the view; the oldest fell off.
        List<string> lines = buffer.Lines(true, false, false).ToList();
        Assert.Equal(new[] { "#1  RX  01 03 02 00 05 78 47", "#1  RX  01 03 02 00 01 79 84" }, lines);
        // With every option on, the line ends with an ASCII column in which 0x79 shows as 'y' and
        // unprintable bytes as dots.
        Assert.EndsWith("RX  01 03 02 00 01 79 84  .....y.", buffer.Lines(true, true, true).Last());
        Assert.True(ReceivedFormat.OtherFormShown(false, false)); // Hex off turns Text on

        // "rx" matches both "RX" lines, at indexes 0 and 1, so matching ignores case.
        IList<int> matches = TextLines.Matches(lines, "rx");
        Assert.Equal(1, TextLines.NextMatch(matches, 0, true));
        Assert.Equal(0, TextLines.NextMatch(matches, 1, true)); // wraps round
        // The counter is 1-based: index 1 of two matches reads "2 of 2".
        Assert.Equal("2 of 2", TextLines.Counter("rx", matches, 1));
        Assert.Equal("no match", TextLines.Counter("zz", TextLines.Matches(lines, "zz"), -1));
        Assert.Equal(lines[0] + "\r\n" + lines[1], TextLines.Join(lines));
    }

    [Fact]
    public void CaptureAppendsWhatArrives()
    {
        string path = TempFile(".txt");
        File.WriteAllText(path, "earlier\n");
        using (Bench bench = Bench.Oblero(out _))
        using (TerminalCapture capture = TerminalCapture.Open(path))
        {
            bench.SendAndWait(SendPlan.FromText(ReadAddress));
            // Capture appends, so the line already in the file stays first. The file is read only
            // after the using block has closed it.
            Assert.True(capture.Write(bench.Next(), false));
            Assert.Equal(1, capture.LinesWritten);
        }
        string[] lines = File.ReadAllLines(path);
        Assert.Equal("earlier", lines[0]);
        Assert.EndsWith("RX  01 03 02 00 01 79 84  .....y.", lines[1]);
    }

    [Fact]
    public void TcpLinkCarriesModbusReadToSimulatedDeviceAndReportsItsLoss()
    {
        // The test's gateway: bytes from the socket go to the simulated card, its replies back.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        SimulatedObleroV2 device = new SimulatedObleroV2();
        TcpClient peer = null;
        // A thread of its own: on a busy test run the pool may start a queued task too late.
        Task gateway = Task.Factory.StartNew(() =>
        {
            peer = listener.AcceptTcpClient();
            NetworkStream stream = peer.GetStream();
            byte[] buffer = new byte[256];
            int n;
            try
            {
                // The loop ends when Read returns 0 or throws after the test closes the peer
                // socket.
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] reply = device.Handle(buffer.Take(n).ToArray());
                    if (reply != null) stream.Write(reply, 0, reply.Length);
                }
            }
            catch (IOException) { } // the test pulls the cable under this read
        }, TaskCreationOptions.LongRunning);

        LinkOpenResult opened = LinkOpener.OpenWithRetry(() => new List<ILink> { new TcpLink("127.0.0.1", port) },
            () => false, 2000, CancellationToken.None, null, null);
        Assert.True(opened.Succeeded, opened.Error);
        using (Bench bench = new Bench(opened.Opened.ToArray()))
        {
            // Another page's read: the terminal is paused and the master owns the line.
            bench.Session.Pause();
            ModbusMaster master = ModbusFraming.CreateMaster(bench.Links[0], ModbusFraming.RtuOverTcp, bench.Log);
            Assert.Equal(new ushort[] { 1 }, master.ReadHoldingRegisters(1, 0x80, 1));
            Assert.Empty(bench.Received);

            bench.Session.Resume();
            // Three slices with no traffic must not count as a loss, and a send still works
            // afterwards.
            Thread.Sleep(3 * bench.Session.ReadSliceMs); // quiet slices are no loss
            bench.SendAndWait(SendPlan.FromText(ReadAddress));
            Assert.Equal("01 03 02 00 01 79 84", SessionLog.Hex(bench.Next().Data));

            // Closing the gateway's side ends the connection, and LinkLost reports the link under
            // its host:port name.
            peer.Close();
            Assert.True(bench.Lost.TryTake(out string name, 3000), "the loss was not reported");
            Assert.Equal("127.0.0.1:" + port, name);
        }
        listener.Stop();
        gateway.Wait(1000);
    }

    [Fact]
    public void SessionLogSavedAsTextHoldsTrafficAndLineErrors()
    {
        string path = TempFile(".txt");
        StreamLink link = new StreamLink("sim", new SimulatedObleroStream(new SimulatedObleroV2()));
        using (Bench bench = new Bench(link))
        {
            bench.SendAndWait(SendPlan.FromText(ReadAddress));
            bench.Next();
            // The reported framing error goes into the session log as a "!!" line next to the TX
            // and RX lines.
            link.ReportLineError(SerialError.Frame);
            File.WriteAllText(path, bench.Log.ToText()); // as LogViewModel.Save writes it
        }
        string text = File.ReadAllText(path);
        Assert.Contains("  TX  01 03 00 80 00 01 85 E2", text);
        Assert.Contains("  RX  01 03 02 00 01 79 84", text);
        Assert.Contains("  !!  line error on sim: framing", text);
    }

    [Fact]
    public void FrameListRulesAndProblems()
    {
        // No heading and no column J: the column with the most hex wins over a numbering column.
        string numbered = TempFile(".csv");
        File.WriteAllText(numbered, "10," + Frame(0x80) + "\n11," + Frame(0x81) + "\n");
        // Column 0 holds the numbers 10 and 11 and column 1 holds the hex frames, so column 1 is
        // chosen.
        Assert.Equal(1, FrameListFile.Read(numbered, 0, -1).ColumnUsed);

        string text = TempFile(".txt");
        File.WriteAllText(text, ReadAddress + "\n0x123\nat+ab LeDiscovery\n");
        FrameListResult read = FrameListFile.Read(text, 0, -1);
        // "0x123" becomes a problem entry, and the at+ab line is kept as text. Both the hex and
        // the text lines count as frames.
        Assert.Equal(new[] { FrameEntryKind.Hex, FrameEntryKind.Problem, FrameEntryKind.Text }, read.Entries.Select(e => e.Kind));
        Assert.Equal(2, read.Frames.Count);
        Assert.StartsWith("line 2:", Assert.Single(read.Problems));
        Assert.EndsWith("2 frame(s), 1 problem(s)", read.Summary);

        string empty = TempFile(".txt");
        File.WriteAllText(empty, "");
        // An empty file leaves nothing to send, so FromFile throws. A new temp name that was never
        // created gives FileNotFoundException.
        Assert.Contains("Nothing to send", Assert.Throws<InvalidOperationException>(() => SendPlan.FromFile(empty, 0, -1)).Message);
        Assert.Throws<FileNotFoundException>(() => FrameListFile.Read(TempFile(".csv"), 0, -1));
    }

    [Fact]
    public void RefusedLinesSendNothingAndStopEndsAPeriodicSendOnce()
    {
        using (Bench bench = Bench.Oblero(out SimulatedObleroV2 device))
        {
            SendPlan notHex = SendPlan.FromText("0x01 0G");
            // Send checks the whole plan before anything goes out. Both refused plans leave Sent
            // empty.
            Assert.Contains("line 1 is not hex", Assert.Throws<FormatException>(() => bench.Session.Send(notHex)).Message);
            SendPlan emptyTelegram = SendPlan.FromText("");
            emptyTelegram.Frame = SendFrame.LorvotroWmBusTx;
            emptyTelegram.LorvotroTxMode = 0x02;
            Assert.Throws<ArgumentException>(() => bench.Session.Send(emptyTelegram));
            Assert.Empty(bench.Sent);

            SendPlan periodic = SendPlan.FromText(ReadAddress);
            periodic.Periodic = true;
            periodic.PeriodMs = 20;
            bench.Session.Send(periodic);
            // At 20 ms a period, three sends arrive well inside the 3-second wait.
            Assert.True(SpinWait.SpinUntil(() => bench.Sent.Count >= 3, 3000), "the periodic send did not repeat");
            bench.Session.Stop();
            Assert.True(SpinWait.SpinUntil(() => bench.Finished > 0, 1000), "no SendFinished after Stop");
            // The extra 100 ms gives a second SendFinished time to show up, so the assertion that
            // it was raised only once is meaningful.
            Thread.Sleep(100);
            Assert.Equal(1, bench.Finished);
            Assert.True(bench.Session.Counter >= 3);
        }
    }
}
