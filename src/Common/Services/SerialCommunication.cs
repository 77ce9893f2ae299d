/*
 * Wraps a System.IO.Ports serial port built from PortInfo settings. Received text collects in a
 * buffer, is cut into messages at the terminator, and each message raises MessageReceived on the
 * WPF dispatcher thread. The buffer and the disposed flag are shared between the port's receive
 * callback and Dispose. No data arrives until PortOpen is called, and after Dispose the port
 * cannot be opened again.
 */
using System;
using System.Text;
using Serilog;

namespace Talrovel.Common.Services;

/// <summary>
/// Connection settings taken by both serial wrappers. Unset values give 1200 baud, no parity, 8
/// data bits, one stop bit, UTF-8 text, RTS handshake and 1500 ms timeouts.
/// </summary>
public class PortInfo
{
    /// <summary>
    /// ポート名
    /// </summary>
    public string PortName { get; set; } = string.Empty;
    /// <summary>
    /// 転送レート
    /// </summary>
    public int BaudRate { get; set; } = 1200;
    /// <summary>
    /// パリティ
    /// </summary>
    public System.IO.Ports.Parity Parity { get; set; }
    /// <summary>
    /// データビット
    /// </summary>
    public int DataBits { get; set; } = 8;
    /// <summary>
    /// ストップビット
    /// </summary>
    public System.IO.Ports.StopBits StopBits { get; set; } = System.IO.Ports.StopBits.One;
    /// <summary>
    /// エンコード形式
    /// </summary>
    public Encoding Encoding { get; set; } = Encoding.UTF8;
    /// <summary>
    /// 読取タイムアウト（ミリ秒）
    /// </summary>
    public int ReadTimeout { get; set; } = 1500;   // ms
    /// <summary>
    /// 書込タイムアウト（ミリ秒）
    /// </summary>
    public int WriteTimeout { get; set; } = 1500;   // ms
    /// <summary>
    /// ハンドシェイク形式
    /// </summary>
    public System.IO.Ports.Handshake Handshake { get; set; } = System.IO.Ports.Handshake.RequestToSend;
}

internal class SerialCommunication : IDisposable
{
    private readonly System.IO.Ports.SerialPort _port = default!;
    /// <summary>
    /// Holds the text received after the last terminator until the rest of that message arrives.
    /// </summary>
    private readonly StringBuilder _buffer = new();
    private bool _disposed;
    /// <summary>
    /// Must be a non-empty string for the split loop in the receive handler to move forward.
    /// </summary>
    public string Terminator { get; set; } = "\r\n";

    /// <summary>
    /// 受信時イベント
    /// </summary>
    public event Action<string> MessageReceived = default!;

    public SerialCommunication(PortInfo info)
    {
        _port = new System.IO.Ports.SerialPort
        {
            PortName = info.PortName,
            BaudRate = info.BaudRate,
            Parity = info.Parity,
            DataBits = info.DataBits,
            StopBits = info.StopBits,
            Encoding = info.Encoding,
            ReadTimeout = info.ReadTimeout,
            WriteTimeout = info.WriteTimeout,
            Handshake = info.Handshake,
        };
        // SerialPort raises DataReceived on a secondary thread, not the UI thread, which is why
        // messages are passed through the dispatcher below.
        _port.DataReceived += OnMessageReceived;
        Log.Information(
            "Serial communication configured. Port={PortName}, BaudRate={BaudRate}, Parity={Parity}, DataBits={DataBits}, StopBits={StopBits}, Handshake={Handshake}",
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
    /// <param name="sender">System.IO.Ports.SerialPort.DataReceived</param>
    /// <param name="e">System.IO.Ports.SerialDataReceivedEventArgs</param>
    private void OnMessageReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            // ReadExisting returns whatever characters are already buffered, decoded with the
            // port's Encoding, so one chunk can hold part of a message or several messages.
            var received = _port.ReadExisting();
            Log.Debug("Serial data received. Port={PortName}, Length={Length}", _port.PortName, received.Length);
            _buffer.Append(received);

            var text = _buffer.ToString();
            int terminatorIndex;

            // Each pass cuts one message off the front. If the buffer holds 12.3 CRLF 4, the first
            // pass posts 12.3 and keeps 4, and the next event's 5 CRLF completes 45.
            while ((terminatorIndex = text.IndexOf(Terminator)) >= 0)
            {
                var message = text.Substring(0, terminatorIndex);
                Log.Debug("Serial message parsed. Port={PortName}, Length={Length}", _port.PortName, message.Length);
                text = text.Substring(terminatorIndex + Terminator.Length);

                // バッファ再構築
                _buffer.Clear();
                _buffer.Append(text);

                // Post等による非同期通知で測定値を利用する場合はメモリリークを防ぐためDisposeの
                // 中でイベントへの登録を解除すること
                var dispacher = System.Windows.Application.Current.Dispatcher;
                // BeginInvoke queues the call and returns at once, so handlers run later on the UI
                // thread in arrival order. The variable message is new on each pass, so each
                // callback gets its own text.
                dispacher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The null check matters because Dispose clears the event while callbacks
                        // may still be queued. A handler exception is logged and dropped, so later
                        // messages are still delivered.
                        MessageReceived?.Invoke(message);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Serial message handler failed. Port={PortName}, Error={ErrorMessage}", _port.PortName, ex.Message);
                    }
                }));
            }
        }
        catch (Exception ex)
        {
            Log.Warning("Serial data receive failed. Port={PortName}, Error={ErrorMessage}", _port.PortName, ex.Message);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        var portName = _port.PortName;
        _port.DataReceived -= OnMessageReceived;
        if (_port.IsOpen)
        {
            // 開いているCOMポートを確実に閉じてから破棄
            _port.Close();
            Log.Information("Serial port closed during disposal. Port={PortName}", portName);
        }

        _port.Dispose();
        MessageReceived = null!;
        _disposed = true;
        Log.Information("Serial communication disposed. Port={PortName}", portName);
    }

    /// <summary>
    /// COMポートを開く
    /// </summary>
    public void PortOpen()
    {
        // Opening after Dispose throws ObjectDisposedException, while PortClose after Dispose
        // simply returns. Calling PortOpen on a port that is already open only logs.
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!_port.IsOpen)
        {
            _port.Open();
        }
        Log.Information("Serial port opened. Port={PortName}, IsOpen={IsOpen}", _port.PortName, _port.IsOpen);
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
        Log.Information("Serial port closed. Port={PortName}, IsOpen={IsOpen}", _port.PortName, _port.IsOpen);
    }
}
