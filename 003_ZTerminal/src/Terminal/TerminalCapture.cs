using System.Text;

namespace ZTerminal.Terminal;

/// <summary>
/// Writes what the terminal shows to a text file, one line per chunk in the full form (time, hex
/// and text). An existing file is appended to.
/// </summary>
public sealed class TerminalCapture : IDisposable
{
    private readonly StreamWriter writer;

    private TerminalCapture(string path, StreamWriter writer)
    {
        Path = path;
        this.writer = writer;
    }

    /// <summary>Throws when the file cannot be opened for appending.</summary>
    public static TerminalCapture Open(string path)
    {
        FileStream file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        // Flushed line by line, so a capture cut short by a crash still holds what arrived.
        return new TerminalCapture(path, new StreamWriter(file, new UTF8Encoding(false)) { AutoFlush = true });
    }

    public string Path { get; private set; }
    public int LinesWritten { get; private set; }
    /// <summary>Why the last write failed, or null.</summary>
    public string Error { get; private set; }

    /// <summary>False, with <see cref="Error"/> set, when the file refused the line.</summary>
    public bool Write(ReceivedChunk chunk, bool many)
    {
        try
        {
            writer.WriteLine(ReceivedFormat.Line(chunk, many, true, true, true));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ObjectDisposedException)
        {
            Error = ex.Message;
            return false;
        }
        LinesWritten++;
        return true;
    }

    public void Dispose()
    {
        // A line a failed write left in the buffer fails again here; that error was already
        // reported by Write.
        try { writer.Dispose(); }
        catch (IOException) { }
    }
}
