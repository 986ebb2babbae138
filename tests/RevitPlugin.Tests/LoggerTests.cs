/*
 * Checks that Logger.Debug and Logger.Error lines reach lcc.log.txt in the add-in assembly's
 * folder, each tagged with its level between hash marks and ending in a newline. The test then
 * polls the file until the error line appears.
 */
using System;
using System.IO;
using System.Threading;
using DordaTra;
using Xunit;

namespace RevitPlugin.Tests
{
    public class LoggerTests
    {
        // Logger queues its lines; a background task appends them to lcc.log.txt beside the add-in every 100 ms.
        [Fact]
        public void DebugAndErrorLinesReachTheLogFileBesideTheAddin()
        {
            // A fresh GUID in "N" form makes these lines unique, so lines that earlier runs left
            // in the same log cannot satisfy the asserts.
            string id = Guid.NewGuid().ToString("N");
            Logger.Debug("debug " + id);
            Logger.Error("error " + id);

            string logFile = Path.Combine(Path.GetDirectoryName(typeof(MainApplication).Assembly.Location), "lcc.log.txt");
            string log = "";
            for (int i = 0; i < 50 && !log.Contains("#Error#error " + id); i++)
            {
                Thread.Sleep(100);
                using var reader = new StreamReader(new FileStream(logFile, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite));
                log = reader.ReadToEnd();
            }
            Assert.Contains("#Debug#debug " + id + Environment.NewLine, log);
            Assert.Contains("#Error#error " + id + Environment.NewLine, log);
        }
    }
}
