/*
 * Console entry point that brings the game client up to date and then starts it. It reads the
 * installed version and fetches the latest published manifest. It installs that release whenever
 * the two versions differ, then launches the game. Any exception is printed to standard error and
 * gives exit code 1; success gives 0.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ObleTo;

internal static class Program
{
    private static async Task<int> Main()
    {
        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Stops Ctrl+C from ending the process, so it only cancels the token handed to the
            // install.
            e.Cancel = true;
            cancellation.Cancel();
        };
        try
        {
            var installed = Updater.ReadInstalledVersion();
            Console.WriteLine(installed is null ? "El cliente no está instalado." : $"Versión instalada: {installed}");
            var latest = await Updater.GetLatestAsync();
            Console.WriteLine($"Última versión publicada: {latest.Version}");
            if (installed != latest.Version)
                await Updater.InstallAsync(latest, new ConsoleProgress(), cancellation.Token);
            else
                Console.WriteLine("El cliente ya está actualizado.");
            Updater.LaunchGame();
            Console.WriteLine("Cliente iniciado.");
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    /// <summary>
    /// Progress&lt;T&gt; posts reports to the thread pool, which could print them out of order;
    /// this one prints each report as it is made.
    /// </summary>
    private sealed class ConsoleProgress : IProgress<UpdateProgress>
    {
        public void Report(UpdateProgress value) =>
            Console.WriteLine(value.Percent is int percent ? $"{value.Message} ({percent}%)" : value.Message);
    }
}
