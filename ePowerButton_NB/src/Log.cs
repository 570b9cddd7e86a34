/*
 * Appends timestamped, tagged lines to a text file. Each Log holds one StreamWriter, opened in the
 * constructor, until Close. Callers go through the static LogWrite, which does nothing when given
 * a null Log.
 */
using System.IO;

namespace ePowerButton_NB
{
    public class Log
    {
        StreamWriter file;
        private string projectName;

        public Log(string logFileName, string projectName)
        {
            this.projectName = projectName;
            // The true argument appends to an existing file instead of overwriting it.
            file = new StreamWriter(logFileName, true);
        }

        public void Close()
        {
            file.Close();
        }

        public static void LogWrite(Log log, LogType logType, string functionName, string message)
        {
            if (log == null)
                return;
            log.Write(logType, functionName, message);
        }

        private void Write(LogType logType, string functionName, string message)
        {
            string s = "";
            switch (logType)
            {
                case LogType.Info:
                    s = "[INFO]";
                    break;

                case LogType.Warning:
                    s = "[WARNING]";
                    break;

                case LogType.Error:
                    s = "[ERROR]";
                    break;
            }
            System.DateTime now = System.DateTime.Now;
            // Gives lines like "<local time> | project | function | [ERROR] message", and any
            // other logType leaves the tag empty.
            file.WriteLine(now.ToString() + " | " + projectName + " | " + functionName + " | " + s + " " + message);
            // Flushing puts each line into the file right away rather than waiting for Close.
            file.Flush();
        }
    }
}
