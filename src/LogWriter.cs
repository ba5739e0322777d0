using System;
using System.IO;

namespace DraleRia
{
    /// <summary>
    /// Appends timestamped lines to PrinterMapper.log in the LoggingPath folder. A log that cannot
    /// be written is skipped, so logging never stops the printers from being mapped.
    /// </summary>
    public class LogWriter
    {
        public LogWriter(string logMessage, string path)
        {
            LogWrite(logMessage, path);
        }

        public void LogWrite(string logMessage, string path)
        {
            try
            {
                File.AppendAllText(Path.Combine(path, "PrinterMapper.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + logMessage + Environment.NewLine);
            }
            catch { }
        }
    }
}
