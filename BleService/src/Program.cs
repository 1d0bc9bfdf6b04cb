/*
 * Sets up a shared Serilog logger that writes verbose output to a daily rolling file and to the
 * console, then runs VelroRen as a console app when interactive or through the service host
 * otherwise.
 */
using System;
using System.ServiceProcess;
using Serilog;

namespace BleService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            string dataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string logFile = dataDir + @"\ElriZo\logs\socket-blelib-log-.txt";
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.File(logFile,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                rollingInterval: RollingInterval.Day)
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            try
            {
                VelroRen service = new VelroRen();

                // In an interactive session, RunAsConsole runs the service until a key press.
                if (Environment.UserInteractive) service.RunAsConsole(args);
                else ServiceBase.Run(service); //Run the service normally
            }
            catch (Exception e)
            {
                Log.Fatal(e, e.Message);
                // Rethrown after logging so the process still fails; the finally block flushes
                // buffered log events first.
                throw;
            }
            finally
            {
                Log.CloseAndFlush();
            }
        }
    }
}
