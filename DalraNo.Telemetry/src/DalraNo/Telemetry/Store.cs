using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Threading;
using NLog;

namespace DalraNo.Telemetry
{
    /// <summary>
    /// Appends telemetry records, one JSON line each, to the program's telemetry file. Writing
    /// happens on a background thread, so callers never wait on the disk; at exit, what is queued
    /// is written first.
    /// </summary>
    public static class Store
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly Guid SessionId = Guid.NewGuid();
        private static readonly BlockingCollection<object> Queue = new BlockingCollection<object>();
        private static readonly Thread Writer = new Thread(Write) { IsBackground = true, Name = "Telemetry" };
        /// <summary>
        /// Measurements that could not be taken are NaN, which JSON has no number for.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
        };

        internal static string FilePath => Path.Combine(Logging.Folder, AppInfo.Name + ".Telemetry.jsonl");

        static Store()
        {
            Writer.Start();
            // The runtime gives all exit handlers together about two seconds.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                Queue.CompleteAdding();
                Writer.Join(TimeSpan.FromSeconds(1));
            };
        }

        public static void Enqueue(object record) => Queue.Add(record);

        private static void Write()
        {
            foreach (var record in Queue.GetConsumingEnumerable())
            {
                try
                {
                    var type = record.GetType();
                    var session = type.GetField("SessionId");
                    if (session?.FieldType == typeof(Guid))
                        session.SetValue(record, SessionId);
                    var user = type.GetField("UserId");
                    if (user?.FieldType == typeof(string))
                        user.SetValue(record, AppInfo.UserId);

                    var line = $"{{\"Type\":{JsonSerializer.Serialize(type.Name)},\"Record\":{JsonSerializer.Serialize(record, type, Options)}}}";
                    Directory.CreateDirectory(Logging.Folder);
                    File.AppendAllText(FilePath, line + Environment.NewLine);
                }
                catch (Exception e)
                {
                    Logger.Warn(e, "Unable to store telemetry");
                }
            }
        }
    }
}
