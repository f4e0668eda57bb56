namespace GarbeRen.Helpers
{
    public static class LoggingHelper
    {
        private static readonly object _logSync = new();

        /// <summary>Appends a line to the log file (the callers put the time in it); failures are ignored.</summary>
        public static void Log(string logFilePath, string message)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(logFilePath))
                    return;

                lock (_logSync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFilePath))!);
                    File.AppendAllText(logFilePath, message + Environment.NewLine);
                }
            }
            catch
            {
                // ignored: a log line must not stop a migration
            }
        }
    }
}
