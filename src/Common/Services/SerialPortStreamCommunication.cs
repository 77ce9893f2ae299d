/*
 * Does the same job as the System.IO.Ports wrapper but uses RJCP's SerialPortStream. It reads raw
 * bytes, decodes them with the encoding from PortInfo, splits the text at the terminator and
 * raises MessageReceived for each message on the WPF dispatcher. The buffer and the disposed flag
 * are shared between the receive callback and Dispose. PortOpen is needed before data flows, and
 * it throws after disposal.
 */
using System;
using System.Text;
using RJCP.IO.Ports;
using Serilog;
using SerialPortParity = System.IO.Ports.Parity;
using SerialPortStopBits = System.IO.Ports.StopBits;
using SerialPortHandshake = System.IO.Ports.Handshake;

namespace Talrovel.Common.Services;

internal class SerialPortStreamCommunication : IDisposable
{
    private readonly SerialPortStream _port;
    private readonly StringBuilder _buffer = new();
    /// <summary>
    /// SerialPortStream is given no encoding; received bytes are decoded with this value instead,
    /// so it alone decides how the text is read.
    /// </summary>
    private readonly Encoding _encoding;
    private readonly Decoder _decoder;
    private bool _disposed;
    public string Terminator { get; set; } = "\r\n";

    /// <summary>
    /// 受信時イベント
    /// </summary>
    public event Action<string> MessageReceived = default!;

    public SerialPortStreamCommunication(PortInfo info)
    {
        _encoding = info.Encoding;
        _decoder = _encoding.GetDecoder();
        // The System.IO.Ports enums are mapped to RJCP's: StopBits.None becomes one stop bit and
        // XOnXOff becomes XOn. Any value outside the known cases falls back to no parity, one stop
        // bit or no handshake.
        _port = new SerialPortStream
        {
            PortName = info.PortName,
            BaudRate = info.BaudRate,
            Parity = ConvertParity(info.Parity),
            DataBits = info.DataBits,
            StopBits = ConvertStopBits(info.StopBits),
            ReadTimeout = info.ReadTimeout,
            WriteTimeout = info.WriteTimeout,
            Handshake = ConvertHandshake(info.Handshake),
        };

        _port.DataReceived += OnMessageReceived;
        Log.Information(
            "SerialPortStream communication configured. Port={PortName}, BaudRate={BaudRate}, Parity={Parity}, DataBits={DataBits}, StopBits={StopBits}, Handshake={Handshake}",
            _port.PortName,
            _port.BaudRate,
            _port.Parity,
            _port.DataBits,
            _port.StopBits,
            _port.Handshake);
    }

    /// <summary>
    /// 受信したデータをアプリタスクにポストする
    /// </summary>
    /// <param name="sender">RJCP.IO.Ports.SerialPortStream.DataReceived</param>
    /// <param name="e">RJCP.IO.Ports.SerialDataReceivedEventArgs</param>
    private void OnMessageReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            // BytesToRead is read once to size the array; zero means there is nothing to read for
            // this event.
            var availableBytes = _port.BytesToRead;
            if (availableBytes <= 0)
            {
                return;
            }

            var received = new byte[availableBytes];
            // Read can return fewer bytes than requested, so only bytesRead bytes are decoded
            // below; a character split across chunks is held by the decoder until completed.
            var bytesRead = _port.Read(received, 0, received.Length);

            // SerialDataReceivedEventArgs.EventType が DSRChanged / CDChanged などでもこのハンドラに来るため、
            // 読み取り件数が 0 のときは空文字として扱わず、メッセージ受信時の終端チェック対象にしない。
            if (bytesRead <= 0)
            {
                return;
            }

            var chars = new char[_decoder.GetCharCount(received, 0, bytesRead)];
            var charsDecoded = _decoder.GetChars(received, 0, bytesRead, chars, 0);
            var receivedText = new string(chars, 0, charsDecoded);
            Log.Debug("SerialPortStream data received. Port={PortName}, Length={Length}", _port.PortName, receivedText.Length);
            _buffer.Append(receivedText);

            var text = _buffer.ToString();
            int terminatorIndex;

            // Uses the same split as the other wrapper. For pending text 0.05 CRLF -0.0, the first
            // pass posts 0.05 and keeps -0.0 until a later chunk ends it with CRLF.
            while ((terminatorIndex = text.IndexOf(Terminator)) >= 0)
            {
                var message = text.Substring(0, terminatorIndex);
                Log.Debug("SerialPortStream message parsed. Port={PortName}, Length={Length}", _port.PortName, message.Length);
                text = text.Substring(terminatorIndex + Terminator.Length);

                // The buffer is rebuilt from the remainder after each message, so the next event
                // starts from the unfinished part.
                _buffer.Clear();
                _buffer.Append(text);

                var dispatcher = System.Windows.Application.Current.Dispatcher;
                // Handlers run later on the UI thread in posting order, and each callback captures
                // its own message variable.
                dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Dispose sets the event to null, so callbacks still queued after disposal
                        // deliver nothing. Handler exceptions are logged, so one failing handler
                        // does not stop later messages.
                        MessageReceived?.Invoke(message);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("SerialPortStream message handler failed. Port={PortName}, Error={ErrorMessage}", _port.PortName, ex.Message);
                    }
                }));
            }
        }
        catch (Exception ex)
        {
            // Errors from reading or decoding are logged and not rethrown, since this runs inside
            // the port's event callback.
            Log.Warning("SerialPortStream data receive failed. Port={PortName}, Error={ErrorMessage}", _port.PortName, ex.Message);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        var portName = _port.PortName;
        // Unsubscribing before Close means later receive events no longer reach this object.
        _port.DataReceived -= OnMessageReceived;

        if (_port.IsOpen)
        {
            _port.Close();
            Log.Information("SerialPortStream port closed during disposal. Port={PortName}", portName);
        }

        _port.Dispose();
        // Clearing the event drops the subscriber references held by this object.
        MessageReceived = null!;
        _disposed = true;
        Log.Information("SerialPortStream communication disposed. Port={PortName}", portName);
    }

    /// <summary>
    /// COMポートを開く
    /// </summary>
    public void PortOpen()
    {
        // Opening an already open port only logs its state.
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!_port.IsOpen)
        {
            _port.Open();
        }

        Log.Information("SerialPortStream port opened. Port={PortName}, IsOpen={IsOpen}", _port.PortName, _port.IsOpen);
    }

    /// <summary>
    /// COMポートを閉じる
    /// </summary>
    public void PortClose()
    {
        if (_disposed)
        {
            return;
        }

        if (_port.IsOpen)
        {
            _port.Close();
        }

        Log.Information("SerialPortStream port closed. Port={PortName}, IsOpen={IsOpen}", _port.PortName, _port.IsOpen);
    }

    /// <summary>
    /// パリティの型を変換する
    /// </summary>
    /// <param name="parity"></param>
    /// <returns></returns>
    private static Parity ConvertParity(SerialPortParity parity) => parity switch
    {
        SerialPortParity.None => Parity.None,
        SerialPortParity.Odd => Parity.Odd,
        SerialPortParity.Even => Parity.Even,
        SerialPortParity.Mark => Parity.Mark,
        SerialPortParity.Space => Parity.Space,
        _ => Parity.None,
    };

    /// <summary>
    /// ストップビットの型を変換する
    /// </summary>
    /// <param name="stopBits"></param>
    /// <returns></returns>
    private static StopBits ConvertStopBits(SerialPortStopBits stopBits) => stopBits switch
    {
        SerialPortStopBits.None => StopBits.One,
        SerialPortStopBits.One => StopBits.One,
        SerialPortStopBits.Two => StopBits.Two,
        SerialPortStopBits.OnePointFive => StopBits.One5,
        _ => StopBits.One,
    };

    /// <summary>
    /// ハンドシェイクの型を変換する
    /// </summary>
    /// <param name="handshake"></param>
    /// <returns></returns>
    private static Handshake ConvertHandshake(SerialPortHandshake handshake) => handshake switch
    {
        SerialPortHandshake.None => Handshake.None,
        SerialPortHandshake.XOnXOff => Handshake.XOn,
        SerialPortHandshake.RequestToSend => Handshake.Rts,
        SerialPortHandshake.RequestToSendXOnXOff => Handshake.RtsXOn,
        _ => Handshake.None,
    };
}
