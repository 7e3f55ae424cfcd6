using System.Diagnostics;
using System.IO.Ports;

namespace ZTerminal.Terminal;

/// <summary>
/// The terminal over the open links: one reader thread per link reports what arrives, and a send
/// thread writes a <see cref="SendPlan"/>'s lines to every link. Events are raised on those
/// threads; the view marshals them.
/// </summary>
public sealed class TerminalSession : IDisposable
{
    private const int ReadBufferBytes = 4096;

    private readonly IList<ILink> links;
    private readonly SessionLog log;
    private readonly List<Thread> readers = new List<Thread>();
    /// <summary>Held by a reader while it reads, so Pause can wait out a read in flight.</summary>
    private readonly List<object> readGates = new List<object>();
    private readonly List<Action> unhookLineErrors = new List<Action>();
    private readonly ManualResetEvent ended = new ManualResetEvent(false);
    private readonly ManualResetEvent stopSend = new ManualResetEvent(false);
    private readonly object sendGate = new object();
    private volatile bool paused;
    private volatile bool disposed;
    private bool sending;
    private int counter;

    /// <summary>
    /// Starts reading every link at once. <paramref name="links"/> is the owner's live list, which
    /// it must not clear before Stop and Dispose.
    /// </summary>
    public TerminalSession(IList<ILink> links, SessionLog log)
    {
        if (links == null) throw new ArgumentNullException("links");
        if (log == null) throw new ArgumentNullException("log");
        this.links = links;
        this.log = log;
        for (int i = 0; i < links.Count; i++)
        {
            ILink link = links[i];
            int index = i;
            ILineErrors errors = link as ILineErrors;
            if (errors != null)
            {
                LineErrorLog lineLog = new LineErrorLog(log, link.Name);
                Action<SerialError> report = lineLog.Report;
                errors.LineError += report;
                unhookLineErrors.Add(() => { errors.LineError -= report; lineLog.Flush(); });
            }
            object gate = new object();
            readGates.Add(gate);
            readers.Add(new Thread(() => ReadLoop(index, link, gate)) { IsBackground = true, Name = "terminal reader " + link.Name });
        }
        foreach (Thread reader in readers) reader.Start();
    }

    public event Action<ReceivedChunk> Received;
    public event Action<ReceivedChunk> Sent;
    public event Action SendStarted;
    /// <summary>Once per accepted plan: when it is done, stopped or failed.</summary>
    public event Action SendFinished;
    /// <summary>The link's name and why it is gone; its reader has ended.</summary>
    public event Action<string, string> LinkLost;

    /// <summary>How long one read waits for bytes before the reader looks at pause and stop again.</summary>
    public int ReadSliceMs { get { return 100; } }

    /// <summary>Whole rounds sent by the current or last plan.</summary>
    public int Counter { get { return Volatile.Read(ref counter); } }

    /// <summary>
    /// Starts the plan and returns. Throws, sending nothing, for a line that cannot be made into
    /// bytes or while another plan is running.
    /// </summary>
    public void Send(SendPlan plan)
    {
        if (plan == null) throw new ArgumentNullException("plan");
        List<byte[]> payloads = plan.Payloads();
        lock (sendGate)
        {
            if (sending) throw new InvalidOperationException("A send is already running - stop it first.");
            sending = true;
            stopSend.Reset();
            counter = 0;
        }
        new Thread(() => SendLoop(plan, payloads)) { IsBackground = true, Name = "terminal send" }.Start();
    }

    /// <summary>Ends the running plan at its next line or wait; SendFinished follows.</summary>
    public void Stop() { stopSend.Set(); }

    /// <summary>
    /// The readers stop taking bytes, so another user of the line gets its replies; a plan being
    /// sent goes on.
    /// </summary>
    public void Pause()
    {
        paused = true;
        // A read under way could still take the next reply. The wait is bounded, since a stream
        // that cannot time out may sit in its read.
        foreach (object gate in readGates)
            if (Monitor.TryEnter(gate, 2 * ReadSliceMs)) Monitor.Exit(gate);
    }

    public void Resume() { paused = false; }

    /// <summary>True when every reader has ended within <paramref name="ms"/>.</summary>
    public bool WaitForReaders(int ms)
    {
        Stopwatch waited = Stopwatch.StartNew();
        foreach (Thread reader in readers)
            if (!reader.Join(Math.Max(0, ms - (int)waited.ElapsedMilliseconds))) return false;
        return true;
    }

    /// <summary>Ends the readers (within a read slice) and lets go of the links' line errors; the links stay open.</summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        ended.Set();
        foreach (Action unhook in unhookLineErrors) unhook();
    }

    private void SendLoop(SendPlan plan, List<byte[]> payloads)
    {
        try
        {
            Action started = SendStarted;
            if (started != null) started();
            Stopwatch round = new Stopwatch();
            do
            {
                round.Restart();
                for (int line = 0; line < payloads.Count; line++)
                {
                    if (line > 0 && StoppedWithin(plan.LineDelayMs)) return;
                    for (int i = 0; i < links.Count; i++)
                    {
                        if (i > 0 && StoppedWithin(plan.SocketDelayMs)) return;
                        Write(i, payloads[line]);
                    }
                }
                Interlocked.Increment(ref counter);
            }
            // The period runs from the start of one round to the start of the next.
            while (plan.Periodic && !StoppedWithin(plan.PeriodMs - (int)round.ElapsedMilliseconds));
        }
        catch (Exception ex)
        {
            log.Warning("send stopped: " + ex.Message);
        }
        finally
        {
            // Cleared first, so a SendFinished handler may send again.
            lock (sendGate) sending = false;
            Action finished = SendFinished;
            if (finished != null) finished();
        }
    }

    /// <summary>Waits, and says whether Stop came meanwhile.</summary>
    private bool StoppedWithin(int ms) { return stopSend.WaitOne(Math.Max(0, ms)); }

    private void Write(int index, byte[] data)
    {
        ILink link = links[index];
        Stream stream = link.Stream;
        if (stream == null) throw new IOException(link.Name + " is closed");
        stream.Write(data, 0, data.Length);
        stream.Flush();
        log.Tx(data);
        Action<ReceivedChunk> sent = Sent;
        if (sent != null) sent(new ReceivedChunk(data, index, link.Name, true));
    }

    private void ReadLoop(int index, ILink link, object gate)
    {
        byte[] buffer = new byte[ReadBufferBytes];
        Stopwatch slice = new Stopwatch();
        while (!disposed)
        {
            slice.Restart();
            int n = 0;
            string lost = null;
            lock (gate)
            {
                if (!paused && !disposed)
                {
                    try { n = ReadSlice(link, buffer); }
                    // A timeout is a quiet line, not a lost one; LinkLoss tells them apart.
                    catch (Exception ex) { if (LinkLoss.Is(ex, link)) lost = ex.Message; }
                }
            }
            if (lost != null)
            {
                if (disposed) return;
                log.Warning(link.Name + " lost: " + lost);
                Action<string, string> linkLost = LinkLost;
                if (linkLost != null) linkLost(link.Name, lost);
                return;
            }
            if (n > 0)
            {
                byte[] data = new byte[n];
                Array.Copy(buffer, data, n);
                log.Rx(data);
                Action<ReceivedChunk> received = Received;
                if (received != null) received(new ReceivedChunk(data, index, link.Name, false));
                continue;
            }
            // Nothing this slice, or paused. The rest of the slice is waited out here, since the
            // simulated streams give up at once instead of waiting.
            int left = ReadSliceMs - (int)slice.ElapsedMilliseconds;
            if (left > 0) ended.WaitOne(left);
        }
    }

    /// <summary>Bytes read, at least one; throws on a timeout and when the link is gone.</summary>
    private int ReadSlice(ILink link, byte[] buffer)
    {
        Stream stream = link.Stream;
        if (stream == null) throw new IOException(link.Name + " is closed");
        // Set on every read: a Modbus master working the line while the terminal was paused sets
        // its own timeout.
        if (stream.CanTimeout) stream.ReadTimeout = ReadSliceMs;
        int n = stream.Read(buffer, 0, buffer.Length);
        // Read gives 0 only at the end of the stream.
        if (n == 0) throw new IOException("the other end closed the connection");
        return n;
    }
}
