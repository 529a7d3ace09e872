using System;
using System.IO;
using Serilog;

namespace Valbevel.Common.Logging
{
    /// <summary>
    /// Sets up the shared Serilog logger: a daily file "name-yyyyMMdd.log" in the given folder.
    /// </summary>
    public static class LogManager
    {
        public static void SetUpLogger(string name, string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Path.GetTempPath(), name);
            }

            try
            {
                Directory.CreateDirectory(folder);
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Debug()
                    .WriteTo.File(Path.Combine(folder, name + "-.log"), rollingInterval: RollingInterval.Day)
                    .CreateLogger();
            }
            catch (Exception)
            {
                // A folder that cannot be written leaves the silent default logger in place.
            }
        }
    }
}
