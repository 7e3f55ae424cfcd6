/*
 * Shared types for links: window geometry, log and counter categories, and interfaces that split a
 * link into its byte stream, its RTS/DTR control lines and its line-error events.
 */
using System.IO.Ports;

namespace ZTerminal;

/// <summary>
/// As a struct this is copied on assignment, so changing a copy does not change the original.
/// </summary>
public struct WindowPlacement
{
    public bool Changed;
    public double Width;
    public double Height;
    public double MinWidth;
    public double MinHeight;
    public double Left;
    public double Top;
}

public enum LogDirection
{
    Info,
    Tx,
    Rx,
    Warning,
    Error
}

public enum CounterSeverity
{
    Info,
    Good,
    Warn,
    Bad
}

public interface IControlLines
{
    bool CanSetRts { get; }
    bool CanSetDtr { get; }
    bool Rts { get; set; }
    bool Dtr { get; set; }
}

/// <summary>
/// SerialError comes from System.IO.Ports, which is why that namespace is imported.
/// </summary>
public interface ILineErrors
{
    event Action<SerialError> LineError;
}

public interface ILink : IDisposable
{
    string Name { get; }
    bool IsOpen { get; }
    Stream Stream { get; }
    void Open();
    void Close();
    void DiscardInput();
}
