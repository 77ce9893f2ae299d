/*
 * Sends a plain event and an error event through CsvRealtimeSink, then checks the one file it
 * writes in a temporary folder: its dated name, its header row and its CSV-escaped rows.
 */
using Serilog;
using Talrovel.Common.Services;

namespace Talrovel.Tests;

public class CsvRealtimeSinkTests
{
    [Fact]
    public void LoggedEventsBecomeRowsOfTheDaysFile()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        using (var sink = new CsvRealtimeSink(Path.Combine(dir, "log.csv")))
        {
            var logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Sink(sink).CreateLogger();
            logger.Information("TALROVEL launched.");
            logger.Error(new InvalidOperationException("boom"), "Port {PortName}, a,b", "COM3");
        }

        var file = Assert.Single(Directory.GetFiles(dir));
        Assert.Equal($"log_{DateTime.Now:yyyy-MM-dd}.csv", Path.GetFileName(file));
        var lines = File.ReadAllLines(file);
        Assert.Equal("Timestamp,Level,Message,Exception,Properties", lines[0]);
        Assert.EndsWith(",Information,TALROVEL launched.,,", lines[1]);
        // Serilog quotes the string property inside the message, so the field holds quotes and
        // commas; it is wrapped in quotes with each inner quote doubled, and the exception column
        // holds only the exception's message.
        Assert.EndsWith(",Error,\"Port \"\"COM3\"\", a,b\",boom,\"{\"\"PortName\"\":\"\"COM3\"\"}\"", lines[2]);
    }
}
