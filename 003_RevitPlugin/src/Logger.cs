/*
 * Buffers log lines in memory and writes them to lcc.log.txt next to the plugin assembly from a
 * background task. The first Log call starts that task, which every 100 ms moves all pending lines
 * out under a lock and appends them to the file. Debug and Error differ only in the prefix they
 * put on each line.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace DordaTra
{
    public static class Logger
    {
        static bool m_logThreadRunning = false;
        /// <summary>
        /// Also serves as the lock object shared by Log and the writer task.
        /// </summary>
        static List<string> m_pendingLogs = new List<string>();
        static string m_logFilePath = null;
        private static void TryInitLogger()
        {
            if (m_logThreadRunning)
            {
                return;
            }
            m_logFilePath = Path.Combine(Path.GetDirectoryName(typeof(Logger).Assembly.Location), "lcc.log.txt");
            m_logThreadRunning = true;
            Task.Run(() =>
            {
                while (m_logThreadRunning)
                {
                    List<string> logs = null;
                    // Lines are taken out under the lock and written outside it, so callers never
                    // wait on file I/O.
                    lock (m_pendingLogs)
                    {
                        if (m_pendingLogs.Count > 0)
                        {
                            logs = new List<string>(m_pendingLogs);
                            m_pendingLogs.Clear();
                        }
                    }
                    if (logs != null)
                    {
                        // The file is opened and closed once per batch rather than kept open.
                        StreamWriter writer =File.AppendText(m_logFilePath);
                        foreach (string s in logs)
                        {
                            writer.WriteLine(s);
                        }
                        writer.Close();
                    }
                    Thread.Sleep(100);
                }
            });
        }

        private static void Log(string info)
        {
            TryInitLogger();
            lock (m_pendingLogs)
            {
                m_pendingLogs.Add(info);
            }
        }

        /// <summary>
        /// Queues the line with the "#Debug#" prefix. It reaches the file on the writer's next
        /// pass.
        /// </summary>
        public static void Debug(string info)
        {
            Log("#Debug#" + info);
        }
        public static void Error(string info)
        {

            Log("#Error#" + info);
        }
    }
}
