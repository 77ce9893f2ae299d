// Stand-in for RJCP's SerialPortStream (package not served here): the members Talrovel calls,
// handing on to System.IO.Ports.SerialPort.
using System;

namespace RJCP.IO.Ports;

public enum Parity { None, Odd, Even, Mark, Space }

public enum StopBits { One, One5, Two }

public enum Handshake { None, XOn, Rts, RtsXOn }

public class SerialDataReceivedEventArgs : EventArgs
{
}

/// <summary>
/// Only IDisposable here, while the RJCP class derives from Stream, so stream members and
/// stream-based callers are absent.
/// </summary>
public class SerialPortStream : IDisposable
{
    private readonly System.IO.Ports.SerialPort _port = new();

    /// <summary>
    /// Each event gets empty arguments, unlike RJCP's, which carry an EventType telling what was
    /// received.
    /// </summary>
    public SerialPortStream() =>
        _port.DataReceived += (_, _) => DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());

    public event EventHandler<SerialDataReceivedEventArgs>? DataReceived;

    public string PortName { get => _port.PortName; set => _port.PortName = value; }
    public int BaudRate { get => _port.BaudRate; set => _port.BaudRate = value; }
    public int DataBits { get => _port.DataBits; set => _port.DataBits = value; }
    public int ReadTimeout { get => _port.ReadTimeout; set => _port.ReadTimeout = value; }
    public int WriteTimeout { get => _port.WriteTimeout; set => _port.WriteTimeout = value; }
    public bool IsOpen => _port.IsOpen;
    public int BytesToRead => _port.BytesToRead;

    public Parity Parity
    {
        get => (Parity)_port.Parity;
        set => _port.Parity = (System.IO.Ports.Parity)value;
    }

    public StopBits StopBits
    {
        get => _port.StopBits switch
        {
            System.IO.Ports.StopBits.Two => StopBits.Two,
            System.IO.Ports.StopBits.OnePointFive => StopBits.One5,
            _ => StopBits.One,
        };
        set => _port.StopBits = value switch
        {
            StopBits.Two => System.IO.Ports.StopBits.Two,
            StopBits.One5 => System.IO.Ports.StopBits.OnePointFive,
            _ => System.IO.Ports.StopBits.One,
        };
    }

    public Handshake Handshake
    {
        get => _port.Handshake switch
        {
            System.IO.Ports.Handshake.XOnXOff => Handshake.XOn,
            System.IO.Ports.Handshake.RequestToSend => Handshake.Rts,
            System.IO.Ports.Handshake.RequestToSendXOnXOff => Handshake.RtsXOn,
            _ => Handshake.None,
        };
        set => _port.Handshake = value switch
        {
            Handshake.XOn => System.IO.Ports.Handshake.XOnXOff,
            Handshake.Rts => System.IO.Ports.Handshake.RequestToSend,
            Handshake.RtsXOn => System.IO.Ports.Handshake.RequestToSendXOnXOff,
            _ => System.IO.Ports.Handshake.None,
        };
    }

    public int Read(byte[] buffer, int offset, int count) => _port.Read(buffer, offset, count);

    public void Open() => _port.Open();

    public void Close() => _port.Close();

    public void Dispose() => _port.Dispose();
}
