/*
 * Stand-in for TsDotNetLib's Log, which the real library does not ship here. Each Log appends
 * "<local time> | name | function | [TYPE] message" lines to one file, creating its folder. Every
 * LogType goes to the file; the event-log types are not written to the Windows event log.
 */
using System;
using System.IO;

namespace TsDotNetLib
{
    public enum LogType
    {
        ERROR,
        INFO,
        FILE,
        FileOnly,
        FileAndEvent,
        FileAndEventLog
    }

    public class Log
    {
        private readonly StreamWriter file;
        private readonly string name;

        public Log(string logFileName, string name)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFileName)));
            file = new StreamWriter(logFileName, true) { AutoFlush = true };
            this.name = name;
        }

        public static void LogWrite(Log log, LogType logType, string functionName, string message)
        {
            if (log == null)
                return;
            lock (log.file)
                log.file.WriteLine(DateTime.Now + " | " + log.name + " | " + functionName + " | [" + logType + "] " + message);
        }
    }
}
