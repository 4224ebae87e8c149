/*
 * Checks Telvonex.Logging.Log against settings written under HKEY_LOCAL_MACHINE\SOFTWARE\Telvonex
 * Communications. Each test writes logPath, FileSizeKB, NbrFiles, DBGFile and DBGView to a subkey,
 * calls Log.Init with that subkey, logs messages and reads the resulting file back. Every test
 * instance uses its own GUID-based key name, so neither registry settings nor the log files in the
 * temp folder collide, and Dispose removes the key tree. The tests cover the line layout, DBGFile
 * level filtering, Init without a key, and Init with a missing or mistyped value.
 */
using System;
using System.IO;
using log4net;
using Microsoft.Win32;
using Telvonex.Logging;
using Xunit;

namespace Tests
{
    public class LogTests : IDisposable
    {
        private const string Root = @"SOFTWARE\Telvonex Communications\";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh name. The N format
        /// gives 32 hex digits, which carry no regex metacharacters when inserted into the patterns
        /// built by Line.
        /// </summary>
        private readonly string appKey = "LogTests" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            // Passing false keeps Dispose from throwing for a test that never created the key,
            // such as InitWithoutKeyLeavesLoggingOff.
            Registry.LocalMachine.DeleteSubKeyTree(Root + appKey, false);
        }

        /// <summary>
        /// Writes the settings as an installer would and returns the log file's path.
        /// </summary>
        private string WriteSettings(string subKey, int dbgFile)
        {
            // The file name combines the key and the subkey, so each Init in one test writes to
            // its own file.
            string logPath = Path.Combine(Path.GetTempPath(), appKey + subKey + ".log");
            using (RegistryKey settings = Registry.LocalMachine.CreateSubKey(Root + appKey + @"\" + subKey))
            {
                settings.SetValue("logPath", logPath);
                settings.SetValue("FileSizeKB", 64);
                settings.SetValue("NbrFiles", 2);
                // DBGFile is the only value the tests vary. The other values stay fixed apart from
                // the failure cases below.
                settings.SetValue("DBGFile", dbgFile);
                settings.SetValue("DBGView", 4);
            }
            return logPath;
        }

        private static string ReadLog(string logPath)
        {
            // FileShare.ReadWrite lets the file be read while the logger still holds it open for
            // writing. OpenOrCreate makes a log that was never created read as an empty string
            // instead of throwing.
            using (FileStream stream = new FileStream(logPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        private static string Line(string level, string message)
        {
            // Matches a timestamp such as 2000-01-31 12:00:00,123, then two spaces and a level
            // padded to five characters. The callers therefore pass "INFO " and "WARN " with a
            // trailing space. Two bracketed fields, a name(...) field, a comma, a field and an
            // angle-bracketed field follow, then " - " and the message. The message is inserted
            // unescaped, so callers can embed regex such as \r?\n.
            return @"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d,\d{3}  " + level + @" \[.*\] \[.*\] .*\(.*\), .* <.*> - " + message;
        }

        [Fact]
        public void InitWritesEachLevelInTheFileLayout()
        {
            string logPath = WriteSettings("all", 4);
            Assert.True(Log.Init("LogTests", appKey + @"\all"));

            Log.Info("info {0} {1}", appKey, 1);
            Log.Debug("debug {0} {1}", appKey, 2);
            Log.Warn("warn {0} {1}", appKey, 3);
            Log.Error("error {0} {1}", appKey, 4);
            // The exception overloads take a message and an exception. The assertions below expect
            // the exception's type and message on the line after the text.
            Log.Warn("warn exception " + appKey, new InvalidOperationException("first cause"));
            Log.Error("error exception " + appKey, new InvalidOperationException("second cause"));

            string log = ReadLog(logPath);
            // DBGFile 4 lets every level through, including DEBUG.
            Assert.Matches(Line("INFO ", "info " + appKey + " 1"), log);
            Assert.Matches(Line("DEBUG", "debug " + appKey + " 2"), log);
            Assert.Matches(Line("WARN ", "warn " + appKey + " 3"), log);
            Assert.Matches(Line("ERROR", "error " + appKey + " 4"), log);
            Assert.Matches(Line("WARN ", "warn exception " + appKey + "\\r?\\nSystem.InvalidOperationException: first cause"), log);
            Assert.Matches(Line("ERROR", "error exception " + appKey + "\\r?\\nSystem.InvalidOperationException: second cause"), log);
        }

        [Fact]
        public void DbgFileThresholdKeepsOrDropsLines()
        {
            string[] logPaths = new string[4];
            // Calls Init four times, with DBGFile 0 to 3. The single Debug, Info and Error calls
            // below are then expected to reach all four files, each filtered by its own threshold.
            for (int level = 0; level < 4; level++)
            {
                logPaths[level] = WriteSettings("level" + level, level);
                Assert.True(Log.Init("LogTests", appKey + @"\level" + level));
            }

            Log.Debug("debug {0}", appKey);
            Log.Info("info {0}", appKey);
            Log.Error("error {0}", appKey);

            string[] logs = Array.ConvertAll(logPaths, ReadLog);
            // The expected thresholds: 0 keeps nothing, 1 keeps error only, 2 adds info but not
            // debug, and 3 adds debug.
            Assert.DoesNotContain(appKey, logs[0]);
            Assert.Contains("error " + appKey, logs[1]);
            Assert.DoesNotContain("info " + appKey, logs[1]);
            Assert.Contains("info " + appKey, logs[2]);
            Assert.DoesNotContain("debug " + appKey, logs[2]);
            Assert.Contains("debug " + appKey, logs[3]);
        }

        [Fact]
        public void InitWithoutKeyLeavesLoggingOff()
        {
            // A fresh application domain, so that no other test's Init has configured log4net.
            AppDomain domain = AppDomain.CreateDomain("NoKey", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The callback runs in the new domain. Because it cannot return a value, it hands
                // its results back through SetData, and they are read here with GetData.
                domain.DoCallBack(InitWithoutKey);
                // Init is expected to return true even though the key does not exist, while
                // leaving log4net with no appenders, so the two log calls write nothing.
                Assert.True((bool)domain.GetData("initialised"));
                Assert.Equal(0, (int)domain.GetData("appenders"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void InitWithoutKey()
        {
            AppDomain.CurrentDomain.SetData("initialised", Log.Init("LogTests", "LogTestsNoSuchKey"));
            Log.Info("not written {0}", 1);
            Log.Error("not written", new InvalidOperationException());
            // Counts the appenders of the default log4net repository of this domain only.
            AppDomain.CurrentDomain.SetData("appenders", LogManager.GetRepository().GetAppenders().Length);
        }

        [Fact]
        public void InitWithMissingOrWrongValueFails()
        {
            WriteSettings("missing", 2);
            WriteSettings("wrongType", 2);
            using (RegistryKey settings = Registry.LocalMachine.OpenSubKey(Root + appKey + @"\missing", true))
            {
                // Removes one required value.
                settings.DeleteValue("FileSizeKB");
            }
            using (RegistryKey settings = Registry.LocalMachine.OpenSubKey(Root + appKey + @"\wrongType", true))
            {
                // Replaces the integer with the string "2", which is stored as a string value
                // rather than a DWORD. Init must reject this as well.
                settings.SetValue("DBGFile", "2");
            }

            Assert.False(Log.Init("LogTests", appKey + @"\missing"));
            Assert.False(Log.Init("LogTests", appKey + @"\wrongType"));
        }
    }
}
