/*
 * Tests that Store.Enqueue writes a record as one JSON line with session and user filled in, and
 * that Logging.Initialize sets which levels reach the log file. Both tests read the real output
 * files, polling or flushing before they check.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DalraNo.Telemetry;
using NLog;
using Xunit;

namespace DalraNo.Tests
{
    /// <summary>
    /// Only the fields marked JsonInclude are expected in the output, so Skipped must not appear.
    /// </summary>
    public class TelemetryRecord
    {
        [System.Text.Json.Serialization.JsonInclude] public Guid SessionId;
        [System.Text.Json.Serialization.JsonInclude] public string UserId;
        [System.Text.Json.Serialization.JsonInclude] public int Hits;
        [System.Text.Json.Serialization.JsonInclude] public double Cpu;
        public int Skipped;
    }

    public class TelemetryTests
    {
        /// <summary>
        /// Polls up to 100 times, 50 ms apart (about five seconds). It returns the last line that
        /// contains the marker, or null.
        /// </summary>
        private static string WaitForLine(string path, string marker)
        {
            for (var i = 0; i < 100; i++)
            {
                if (File.Exists(path))
                {
                    var line = File.ReadAllLines(path).LastOrDefault(l => l.Contains(marker));
                    if (line != null) return line;
                }
                Thread.Sleep(50);
            }
            return null;
        }

        [Fact]
        public void EnqueueWritesIncludedFieldsWithSessionAndUser()
        {
            // A random seven-digit count makes the marker unlikely to match lines left in the file
            // by earlier runs.
            var hits = new Random().Next(1000000, 9999999);
            // A measurement that could not be taken is NaN.
            Store.Enqueue(new TelemetryRecord { Hits = hits, Cpu = double.NaN, Skipped = 5 });
            var line = WaitForLine(Store.FilePath, $"\"Hits\":{hits}");

            Assert.NotNull(line);
            Assert.StartsWith("{\"Type\":\"TelemetryRecord\"", line);
            Assert.Contains($"\"UserId\":\"{AppInfo.UserId}\"", line);
            Assert.DoesNotContain($"\"SessionId\":\"{Guid.Empty}\"", line);
            // A NaN value is expected as the string "NaN", not as a bare number.
            Assert.Contains("\"Cpu\":\"NaN\"", line);
            Assert.DoesNotContain("Skipped", line);
        }

        [Fact]
        public void InitializeLetsThroughWhatItsLevelAllows()
        {
            var logger = LogManager.GetLogger("LevelTest");
            // Runs once with debug off, then once with it on. A fresh id each pass keeps the first
            // pass's lines from matching the second pass.
            foreach (var debug in new[] { false, true })
            {
                var id = Guid.NewGuid();
                Logging.Initialize(debug, $"device {id}");
                logger.Trace($"trace {id}");
                logger.Info($"info {id}");
                LogManager.Flush();
                var log = File.ReadAllText(Logging.LogFilePath);

                Assert.Contains($"Gaze device: device {id}", log);
                Assert.Contains($"info {id}", log);
                // A trace line must appear exactly when debug is true.
                Assert.Equal(debug, log.Contains($"trace {id}"));
            }
        }
    }
}
