/*
 * Starts a WinUI desktop app: it empties a log file in the temp folder, records runtime details,
 * binds the Windows App SDK runtime and then runs the XAML application loop. If binding fails, it
 * writes a crash file and exits before any UI starts. If the app loop throws, it writes the same
 * crash file, and the runtime is still released in finally.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.ApplicationModel.DynamicDependency;
using WinRT;

namespace Zenbevo;

public static class Program
{
    static readonly string LogPath = Path.Combine(Path.GetTempPath(), "zenbevo-log.txt");

    public static void Log(string msg)
    {
        // Write errors are swallowed so that logging can never abort startup.
        try { File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\n"); }
        catch { }
    }

    [STAThread]
    public static void Main(string[] args)
    {
        // Empties the log so it holds only the current run.
        try { File.WriteAllText(LogPath, ""); } catch { }

        Log($"zenbevo starting — v{typeof(Program).Assembly.GetName().Version}");
        Log($"OS: {Environment.OSVersion}");
        Log($".NET: {Environment.Version}");
        Log($"Arch: {RuntimeInformation.ProcessArchitecture}");

        try
        {
            Log("Calling Bootstrap.Initialize(0x00010008)...");
            Bootstrap.Initialize(0x00010008);
            Log("Bootstrap.Initialize succeeded");
        }
        catch (Exception ex)
        {
            Log($"Bootstrap.Initialize FAILED: {ex}");
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "zenbevo-crash.txt"),
                $"Bootstrap.Initialize failed:\n{ex}\n\nStack: {ex.StackTrace}");
            // Returns before the try/finally, so Shutdown is skipped when the runtime never bound.
            return;
        }

        try
        {
            Log("Starting WinUI application...");
            ComWrappersSupport.InitializeComWrappers();
            Application.Start(p =>
            {
                // Set inside the start callback, on the UI thread, so awaits resume on its
                // dispatcher queue.
                SynchronizationContext.SetSynchronizationContext(
                    new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
                _ = new App();
            });
            // Reached only after Application.Start returns, which happens when the app exits.
            Log("Application exited normally");
        }
        catch (Exception startEx)
        {
            Log($"Application.Start FAILED: {startEx}");
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "zenbevo-crash.txt"),
                $"Application.Start failed:\n{startEx}\n\nStack: {startEx.StackTrace}");
        }
        finally
        {
            Bootstrap.Shutdown();
        }
    }
}
