/*
 * Entry point that installs a resolver for assemblies embedded as resources, sends Serilog output
 * to a CSV sink, and runs the WPF App. App throws ExpectedException after showing its own message
 * box, so that exception is only logged, while any other exception first shows a generic error
 * box. The finally block writes closing lines and flushes the logger, and the sink is disposed
 * after that when Main returns.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Serilog;
using Talrovel.Common.Services;
using Talrovel.Common.Views;
using System.Windows;

namespace Talrovel;

public class Program
{
    /// <summary>
    /// Main method
    /// </summary>
    /// <param name="args"></param>
    [STAThread]
    public static void Main(string[] args)
    {
        // To read multi-language resource files in Talrovel.Common
        AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;

        // for debug
        using var realtimeSink = new CsvRealtimeSink(@"log/log.csv");
        // Debug is the minimum level, so Debug entries and above reach the CSV sink.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.Sink(realtimeSink)
            .CreateLogger();
        try
        {
            Log.Information("TALROVEL launched.");

            App.Main();
        }
        catch (ExpectedException ex)
        {
            Log.Error(ex, "Exception occurred.");
        }
        catch (Exception ex)
        {
            CustomMessageBox.ShowMessage((string)Application.Current
                .FindResource("LR_Err003"),
                (string)Application.Current.FindResource("LR_ErrCat000"),
                Enums.CustomMessageBoxIcon.Error, Enums.CustomMessageBoxButton.OK);
            Log.Error(ex, "Exception occurred.");
        }
        finally
        {
            Log.Information("Exit TALROVEL.");
            Log.Information("==================");
            Log.CloseAndFlush();
        }


    }

    /// <summary>
    /// Event handler for when assembly resolution fails
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="args"></param>
    /// <returns></returns>
    private static Assembly? OnResolveAssembly(object? sender, ResolveEventArgs args)
    {
        // For example, a request for Talrovel.Common.resources with culture ja-JP looks for the
        // resource "ja-JP\Talrovel.Common.resources.dll".
        var executingAssembly = Assembly.GetExecutingAssembly();
        var assemblyName = new AssemblyName(args.Name);

        var path = assemblyName.Name + ".dll";
        // A name with no culture information returns null, so resolution fails as it would without
        // this handler.
        if (assemblyName.CultureInfo == null)
        {
            return null;
        }

        // A neutral (invariant) culture uses the bare file name with no culture folder.
        if (!assemblyName.CultureInfo.Equals(CultureInfo.InvariantCulture))
        {
            path = $@"{assemblyName.CultureInfo}\{path}";
        }

        using var stream = executingAssembly.GetManifestResourceStream(path);
        if (stream == null)
        {
            return null;
        }

        // The whole resource is read into a byte array sized by the stream length and loaded from
        // memory.
        var assemblyRawBytes = new byte[stream.Length];
        stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);

        return Assembly.Load(assemblyRawBytes);
    }
}
