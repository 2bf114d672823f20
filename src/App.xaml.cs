/*
 * Starts the app by routing unhandled exceptions from both the AppDomain and the WPF dispatcher to
 * a desktop crash log. It then refreshes shortcut icons in the background and queues an update
 * check for when the dispatcher goes idle.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using BrimeVo.Services;

namespace BrimeVo;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) => WriteCrash(args.ExceptionObject as Exception);
        DispatcherUnhandledException += (_, args) =>
        {
            WriteCrash(args.Exception);
            MessageBox.Show("U-CREW Launcher açılırken hata verdi.\n\nHata kaydı masaüstüne yazıldı:\nMIVALIO_Launcher_Crash.txt", "U-CREW", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled suppresses WPF's default crash before the explicit
            // Shutdown.
            args.Handled = true;
            Shutdown();
        };

        base.OnStartup(e);

        ShortcutIconService.RefreshInBackground();

        // Idle priority defers the update check until startup work settles, and swallowing its
        // exceptions keeps a failed check from reaching the crash handler.
        Dispatcher.BeginInvoke(async () =>
        {
            try { await UpdateService.CheckAndOfferUpdateAsync(); }
            catch { }
        }, DispatcherPriority.ApplicationIdle);
    }

    private static void WriteCrash(Exception? ex)
    {
        try
        {
            var path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MIVALIO_Launcher_Crash.txt");
            System.IO.File.WriteAllText(path, "U-CREW Launcher Crash Log" + Environment.NewLine + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + Environment.NewLine + (ex?.ToString() ?? "Bilinmeyen hata"));
        }
        catch { }
    }
}
