/*
 * Opens a serial port from the settings in PortInfo and turns the incoming character stream into
 * whole messages split on Terminator. Each complete message is raised through MessageReceived on
 * the WPF UI thread. Call PortOpen before data can arrive and PortClose to stop it.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace Talrovel.Common.Services
{
    /// <summary>
    /// 通信設定を格納するクラス
    /// </summary>
    public class PortInfo
    {
        public string PortName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults: 1200 baud, Parity.None (the enum's zero value), 8 data bits, one stop bit,
        /// UTF-8, and 1500 ms timeouts.
        /// </summary>
        public int BaudRate { get; set; } = 1200;
        public Parity Parity { get; set; }
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;
        public Encoding Encoding { get; set; } = Encoding.UTF8;
        public int ReadTimeout { get; set; } = 1500;
        public int WriteTimeout { get; set; } = 1500;
    }
    /// <summary>
    /// シリアル通信用のクラス
    /// </summary>
    class SerialCommunication
    {
        public event Action<string>? MessageReceived;
        /// <summary>
        /// データ受信に使用するポートオブジェクト
        /// </summary>
        private SerialPort? _port;
        /// <summary>
        /// 受信バッファ
        /// </summary>
        private readonly StringBuilder _buffer = new StringBuilder();
        /// <summary>
        /// 終端記号
        /// </summary>
        public string Terminator { get; set; } = "\r\n";
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SerialCommunication(PortInfo? info)
        {
            _port = new SerialPort(){
                PortName = info.PortName, BaudRate = info.BaudRate,
                Parity = info.Parity, DataBits = info.DataBits,
                StopBits = info.StopBits, Encoding = info.Encoding,
                ReadTimeout = info.ReadTimeout, WriteTimeout = info.WriteTimeout,
                Handshake = Handshake.RequestToSend
            };
            // SerialPort raises DataReceived on a worker thread, not the UI thread, which is why
            // the handler dispatches its results.
            _port.DataReceived += OnMessageReceived;
        }
        /// <summary>
        /// ポートを開く
        /// </summary>
        public void PortOpen()
        {
            // The IsOpen checks make repeated open or close calls do nothing instead of throwing.
            if (_port != null && _port.IsOpen == false) {
                _port.Open();
            }
        }
        /// <summary>
        /// ポートを閉じる
        /// </summary>
        public void PortClose()
        {
            if (_port !=  null && _port.IsOpen == true) {
                _port.Close();
            }
        }
        /// <summary>
        /// データを読み込んで処理する関数
        /// </summary>
        private void OnMessageReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try {
                if (_port == null) { return; }
                // 読み込んだデータを文字列にして格納する
                string raw = _port.ReadExisting();
                // データをバッファに格納する
                _buffer.Append(raw);
                // バッファの文字列から終端記号を検索する
                string data = _buffer.ToString();
                int idx;
                // Text after the last terminator stays in _buffer for the next event; for example
                // "12.3\r\n4" raises "12.3" and keeps "4".
                while ((idx = data.IndexOf(Terminator)) >= 0)
                {
                    // 読み込んだデータを終端記号ごとに分けて毎回処理をする
                    string message = data.Substring(0, idx);
                    // 終端記号以降のデータを取得して，バッファを更新する
                    data = data.Substring(idx + Terminator.Length);
                    _buffer.Clear();
                    _buffer.Append(data);
                    // UI用スレッド以外がUIスレッドに処理を依頼する
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Each loop pass captures its own message; an exception thrown by a
                        // subscriber is caught and discarded inside this UI callback.
                        try {
                            // データ読み込み時
                            MessageReceived?.Invoke(message);
                        }
                        catch (Exception) {
                        }
                    }));
                }
            }
            catch (Exception ex) {
                // 受信エラーをUIスレッドで通知する
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Read errors, including timeouts, are shown to the user on the UI thread
                    // instead of being rethrown on the port's thread.
                    MessageBox.Show(ex.Message, "Serial communication error", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
            }
        }
    }
}
