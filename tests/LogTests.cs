/*
 * Tests ePowerButton_NB.Log against a new temp file for each test. Each LogType gives one line
 * ending in its tag, an undefined value gives an empty tag, an existing file is appended to, and a
 * null log writes nothing.
 */
using System;
using System.IO;
using ePowerButton_NB;
using Xunit;

namespace Tests
{
    public class LogTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with its own empty
        /// file, which Dispose deletes.
        /// </summary>
        private readonly string path = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(path);
        }

        private string[] WriteOne(LogType logType)
        {
            Log log = new Log(path, "ePowerButton_NB");
            Log.LogWrite(log, logType, "Action_Click", "Sleep");
            // The log is closed before the read so that the line is written out and the file is
            // released.
            log.Close();
            return File.ReadAllLines(path);
        }

        [Theory]
        [InlineData(LogType.Info, "[INFO]")]
        [InlineData(LogType.Warning, "[WARNING]")]
        [InlineData(LogType.Error, "[ERROR]")]
        [InlineData((LogType)99, "")]
        public void LogWrite_WritesOneTaggedLine(LogType logType, string tag)
        {
            string[] lines = WriteOne(logType);

            Assert.Single(lines);
            Assert.EndsWith(" | ePowerButton_NB | Action_Click | " + tag + " Sleep", lines[0]);
        }

        [Fact]
        public void Log_AppendsToAnExistingFile()
        {
            File.WriteAllText(path, "earlier line" + Environment.NewLine);

            string[] lines = WriteOne(LogType.Info);

            Assert.Equal(2, lines.Length);
            Assert.Equal("earlier line", lines[0]);
        }

        [Fact]
        public void LogWrite_DoesNothingWithoutALog()
        {
            Log.LogWrite(null, LogType.Error, "Action_Click", "Sleep");

            Assert.Equal(0, new FileInfo(path).Length);
        }
    }
}
