/*
 * Sets up file logging when the WPF application starts and flushes it on exit, writing one log
 * line at each end.
 */
using System;
using System.Windows;
using H.NotifyIcon;
using Serilog;

namespace Pririvel.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Initialize Serilog
        Serilog.Log.Logger = new Serilog.LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(
                "logs/pririvel-.log",
                rollingInterval: Serilog.RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                retainedFileCountLimit: 7,
                fileSizeLimitBytes: 1073741824
            )
            .CreateLogger();

        // Logs go to a logs folder under the working directory, with one dated file per day, seven
        // files kept and each capped at 1 GiB.
        Serilog.Log.Information("Pririvel started");
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Serilog.Log.Information("Pririvel exiting");
        // Flushing here writes out the exiting entry before shutdown continues.
        Serilog.Log.CloseAndFlush();
        base.OnExit(e);
    }
}
