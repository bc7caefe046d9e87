/*
 * Tests Queueger, the file logger. Each entry lands in a file named for its period (day, month or
 * year), with tab-separated fields and the message type before the text. WriteThree writes three
 * large entries into a yearly log to drive size rollover, and the number of kept backups comes
 * from ConfigConstString.BackLogFileCount. The size limit and the info flag are process-wide and
 * are put back after use.
 */
using System;
using System.IO;
using VALRELIO.Services.AccessGate.Common.Queueger;
using Xunit;

namespace VALRELIO.Services.AccessGate.Common.Tests
{
    public class QueuegerTests
    {
        [Fact]
        public void TextAndExceptionEntriesAreInTheFileOfTheirPeriod()
        {
            var root = TestEnvironment.NewFolder("log");
            // Each using block ends before its file is read, so its entries are there to read.
            using (var log = new Queueger.Queueger(root, LogType.Daily))
            {
                log.Write("hello", MsgType.Warning);
                // An exception is logged as its ToString, which starts with the type name and the
                // message.
                log.Write(new InvalidOperationException("boom"), MsgType.Error);
            }
            using (var log = new Queueger.Queueger(root, LogType.Monthly))
            {
                log.Write("month", MsgType.Success);
            }

            // The expected file name is rebuilt from today's date, so the write and the read must
            // fall on the same day.
            var daily = File.ReadAllText(Path.Combine(root, DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
            Assert.Contains("\tWarning\thello", daily);
            Assert.Contains("\tError\tSystem.InvalidOperationException: boom", daily);
            Assert.Contains("\tSuccess\tmonth", File.ReadAllText(Path.Combine(root, DateTime.Now.ToString("yyyy-MM") + ".log")));
        }

        private static string WriteThree(int backLogFileCount)
        {
            var root = TestEnvironment.NewFolder("log");
            ConfigConstString.BackLogFileCount = backLogFileCount;
            using (var log = new Queueger.Queueger(root, LogType.Annually))
            {
                for (int i = 1; i <= 3; i++)
                {
                    // Each entry is the number followed by 1500 x's, so with the limit at 1 every
                    // entry pushes the one before it out to a numbered file.
                    log.Write(i + new string('x', 1500), MsgType.Warning);
                }
            }
            return Path.Combine(root, DateTime.Now.ToString("yyyy") + ".log");
        }

        [Fact]
        public void FilePastTheSizeLimitRollsOver()
        {
            // A limit of 1 makes every entry overflow the current file.
            ConfigConstString.MaximumLogFileSize = 1;
            try
            {
                // One backup kept: entry 3 stays in the current file, entry 2 moves to .1, and
                // entry 1 is dropped rather than moved to .2.
                var path = WriteThree(1);
                Assert.Contains("\t3xxx", File.ReadAllText(path));
                Assert.Contains("\t2xxx", File.ReadAllText(path + ".1"));
                Assert.False(File.Exists(path + ".2"));

                // Zero keeps no backups, so only the newest entry remains.
                path = WriteThree(0);
                Assert.Contains("\t3xxx", File.ReadAllText(path));
                Assert.False(File.Exists(path + ".1"));

                // -1 keeps every backup, so the oldest entry, 1, has shifted up to .2.
                path = WriteThree(-1);
                Assert.Contains("\t1xxx", File.ReadAllText(path + ".2"));
            }
            finally
            {
                // Put back to 1024, the size that LogSettingsTests also leaves.
                ConfigConstString.MaximumLogFileSize = 1024;
            }
        }

        [Fact]
        public void InformationIsWrittenOnlyWhileEnabled()
        {
            var root = TestEnvironment.NewFolder("log");
            // While the flag is off, Information entries are dropped but Error entries are still
            // written.
            ConfigConstString.IsInfoAndDebugLogEnabled = false;
            using (var log = new Queueger.Queueger(root, LogType.Daily))
            {
                log.Write("left out", MsgType.Information);
                log.Write("kept", MsgType.Error);
            }
            ConfigConstString.IsInfoAndDebugLogEnabled = true;
            using (var log = new Queueger.Queueger(root, LogType.Daily))
            {
                log.Write("written", MsgType.Information);
            }
            // Turned back off, the state this test set at its start.
            ConfigConstString.IsInfoAndDebugLogEnabled = false;

            var text = File.ReadAllText(Path.Combine(root, DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
            Assert.DoesNotContain("left out", text);
            Assert.Contains("kept", text);
            Assert.Contains("\tInformation\twritten", text);
        }
    }
}
