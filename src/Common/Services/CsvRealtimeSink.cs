/*
 * Serilog sink that appends each log event as one CSV row to a per-day file named from the base
 * path plus the event's local date. Each row holds the timestamp, level, rendered message,
 * exception message and the event properties serialized as one JSON object. A lock serializes the
 * writes. When a day's file fails with an I/O or access error, the sink switches that date to a
 * new timestamped file and keeps using it for later events of the same date.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Serilog.Core;
using Serilog.Events;

using System.Linq;
using System.Text.Encodings.Web;

namespace Talrovel.Common.Services
{
    public class CsvRealtimeSink : ILogEventSink, IDisposable
    {
        private readonly string _directory;        // フォルダ
        private readonly string _baseFileName;    // ベースのファイル名 (拡張子なし)
        private readonly string _extension;        // 拡張子
        private readonly Encoding _encoding;       // UTF-8 BOM付き
        private readonly JsonSerializerOptions _jsonOptions; // JSON設定
        private bool _disposed;
        private readonly object _lock = new object();
        /// <summary>
        /// Maps a local date key to the replacement file chosen after a failed write. Entries are
        /// kept for the sink's lifetime.
        /// </summary>
        private readonly Dictionary<string, string> _fallbackFilePaths = new();

        /// <summary>
        /// "logs/app.log" gives directory "logs", base "app" and extension ".log". A bare "app"
        /// gives directory ".", base "app" and extension ".csv". The directory is created up front.
        /// </summary>
        public CsvRealtimeSink(string basePath)
        {
            this._directory = Path.GetDirectoryName(basePath) ?? ".";
            if (string.IsNullOrEmpty(this._directory)) this._directory = ".";
            var baseName = Path.GetFileNameWithoutExtension(basePath);
            this._baseFileName = string.IsNullOrWhiteSpace(baseName) ? "log" : baseName;

            var ext = Path.GetExtension(basePath);
            this._extension = string.IsNullOrWhiteSpace(ext) ? ".csv" : ext;

            // 日本語対応 UTF-8 BOM付き
            this._encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);

            // JSON シリアライズ設定
            this._jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = false, 
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

            Directory.CreateDirectory(this._directory);
        }

        /// <summary>
        /// ログイベント発生時 (Serilog が呼ぶ)
        /// </summary>
        public void Emit(LogEvent logEvent)
        {
            // Events that arrive after Dispose are dropped without error.
            if (this._disposed) return;

            // The path and the row text are built outside the lock, so only choosing the file and
            // writing to it are serialized.
            var filePath = GetLogFilePath(logEvent.Timestamp);
            var line = BuildCsvLine(logEvent);

            lock (this._lock)
            {
                // The date key uses the same local date as the file name, so a fallback replaces
                // exactly one day's file and the next date returns to the normal name.
                var dateKey = GetLogDateKey(logEvent.Timestamp);
                var targetFilePath = this._fallbackFilePaths.TryGetValue(dateKey, out var fallbackFilePath)
                    ? fallbackFilePath
                    : filePath;

                try
                {
                    WriteLine(targetFilePath, line);
                }
                catch (Exception ex) when (IsFileAccessException(ex))
                {
                    // A second failure, on the fallback file, is not caught and propagates out of
                    // Emit.
                    fallbackFilePath = CreateFallbackLogFilePath(logEvent.Timestamp);
                    this._fallbackFilePaths[dateKey] = fallbackFilePath;
                    WriteLine(fallbackFilePath, line);
                }
            }
        }

        /// <summary>
        /// リソース解放
        /// </summary>
        public void Dispose()
        {
            // Only sets the flag. No file stays open between events, because WriteLine opens and
            // closes the file for each row.
            this._disposed = true;
        }

        /// <summary>
        /// 日付ごとにファイルを分ける
        /// 例）Common-log_yyyy-MM-dd.csv
        /// </summary>
        /// <param name="timestamp"></param>
        /// <returns></returns>
        private string GetLogFilePath(DateTimeOffset timestamp)
        {
            var fileName = $"{this._baseFileName}_{timestamp.LocalDateTime:yyyy-MM-dd}{this._extension}";
            return Path.Combine(this._directory, fileName);
        }

        private string CreateFallbackLogFilePath(DateTimeOffset timestamp)
        {
            var suffix = timestamp.LocalDateTime.ToString("yyyy-MM-dd_HHmmss_fff");
            // The suffix is precise to the millisecond, and the first free index from 1 to 1000 is
            // used: with _1 and _2 present, _3 is returned. If all 1000 names are taken, a GUID
            // replaces the index.
            for (var index = 1; index <= 1000; index++)
            {
                var fileName = $"{this._baseFileName}_{suffix}_{index}{this._extension}";
                var filePath = Path.Combine(this._directory, fileName);
                if (!File.Exists(filePath))
                {
                    return filePath;
                }
            }

            var guid = Guid.NewGuid().ToString("N");
            return Path.Combine(this._directory, $"{this._baseFileName}_{suffix}_{guid}{this._extension}");
        }

        private void WriteLine(string filePath, string line)
        {
            // Opening the file per row in Append mode with FileShare.ReadWrite lets other programs
            // read it meanwhile. The BOM and header row are written only into an empty file,
            // because the stream starts at the file's end.
            using var fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            using var writer = new StreamWriter(fs, this._encoding);

            if (fs.Length == 0)
            {
                writer.WriteLine("Timestamp,Level,Message,Exception,Properties");
            }

            writer.WriteLine(line);
            writer.Flush();
            // Flush(true) also flushes operating-system buffers, so each row is on disk before
            // Emit returns.
            fs.Flush(true);
        }

        private static string GetLogDateKey(DateTimeOffset timestamp)
        {
            return timestamp.LocalDateTime.ToString("yyyy-MM-dd");
        }

        private static bool IsFileAccessException(Exception ex)
        {
            return ex is IOException or UnauthorizedAccessException;
        }

        private string BuildCsvLine(LogEvent logEvent)
        {
            var time = logEvent.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff zzz");
            var level = logEvent.Level.ToString();
            var message = logEvent.RenderMessage();
            var exceptionText = this.GetExceptionText(logEvent);

            // Properties are converted to plain objects so the JSON holds real numbers, arrays and
            // objects. With no properties the column is empty rather than {}.
            var dict = logEvent.Properties.ToDictionary(p => p.Key, p => this.ConvertLogEventPropertyValue(p.Value));

            var propertiesJson = dict.Count > 0
                ? JsonSerializer.Serialize(dict, this._jsonOptions)
                : "";

            var line = string.Join(",",
                this.EscapeCsv(time),
                this.EscapeCsv(level),
                this.EscapeCsv(message),
                this.EscapeCsv(exceptionText),
                this.EscapeCsv(propertiesJson));

            return line;
        }

        private string GetExceptionText(LogEvent logEvent)
        {
            // Only the message is kept; the exception type and stack trace are not written.
            if (logEvent.Exception is null) return "";

            return logEvent.Exception.Message;
        }

        private string EscapeCsv(string value)
        {
            // A field is quoted only when it contains a comma, quote, CR or LF, and inner quotes
            // are doubled, so a,b"c becomes "a,b""c". Null becomes an empty quoted field.
            if (value == null) return "\"\"";
            var needsQuotes = value.Contains(',') || value.Contains('"') || value.Contains('\r') || value.Contains('\n');
            var escaped = value.Replace("\"", "\"\"");
            return needsQuotes ? $"\"{escaped}\"" : escaped;
        }

        /// <summary>
        /// Converts recursively: scalars to their raw value, sequences to lists, and structures and
        /// dictionaries to string-keyed dictionaries, with a null dictionary key becoming "". Any
        /// other kind falls back to its ToString text.
        /// </summary>
        private object ConvertLogEventPropertyValue(LogEventPropertyValue value)
        {
            // スカラー値（文字列・数値・bool・null など）
            if (value is ScalarValue scalar) return scalar.Value!;

            // リスト（配列）
            if (value is SequenceValue seq) return seq.Elements.Select(this.ConvertLogEventPropertyValue).ToList();

            // 構造体（オブジェクト）
            if (value is StructureValue structure) return structure.Properties.ToDictionary(p => p.Name, p => this.ConvertLogEventPropertyValue(p.Value));

            // 辞書
            if (value is DictionaryValue dict) return dict.Elements.ToDictionary(kv => kv.Key.Value?.ToString() ?? "", kv => this.ConvertLogEventPropertyValue(kv.Value));

            // フォールバック（文字列化）
            return value.ToString();
        }
    }
}
