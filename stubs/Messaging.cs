// Stand-in for the maker's Braroro.Mizar.TC.Libs.Messaging and its broker server: a folder
// broker, where each topic is a folder and each message a JSON file.
using Braroro.Mizar.TC.Libs.Abstractions.Logging;
using Braroro.Mizar.TC.Libs.DataModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Braroro.Mizar.TC.Libs.Messaging
{
    /// <summary>
    /// Receives messages of subscribed topics and sends messages to topics.
    /// </summary>
    public interface IMessageBroker : IDisposable
    {
        event EventHandler<MessageEventArgs> MessageReceived;

        void Subscribe(string topic);

        /// <summary>
        /// Sends the message to each topic; true when it was sent.
        /// </summary>
        bool Send(string[] topics, object message);
    }

    /// <summary>
    /// A received message.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(object message)
        {
            this.Message = message;
        }

        public object Message { get; }
    }

    /// <summary>
    /// Topics are folders under one folder. A message is sent as a JSON file into each topic's
    /// folder; the JSON files of a subscribed topic are read in name order as
    /// <see cref="MeasurementCollection"/>, deleted and raised.
    /// </summary>
    internal sealed class FolderMessageBroker : IMessageBroker
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
        };

        private readonly string folder;
        private readonly List<Timer> timers = new List<Timer>();

        public FolderMessageBroker(string folder)
        {
            this.folder = folder;
        }

        public event EventHandler<MessageEventArgs> MessageReceived;

        public void Subscribe(string topic)
        {
            string topicFolder = Directory.CreateDirectory(Path.Combine(this.folder, topic)).FullName;
            Logger.Info($"Watching {topicFolder} for messages of topic {topic}");
            lock (this.timers)
            {
                this.timers.Add(new Timer(_ => this.Receive(topicFolder), null, TimeSpan.Zero, PollInterval));
            }
        }

        public bool Send(string[] topics, object message)
        {
            string json = JsonSerializer.Serialize(message, Options);
            string name = $"{DateTime.UtcNow:yyyyMMddHHmmssfffffff}-{Guid.NewGuid():N}";
            foreach (string topic in topics)
            {
                string temporary = Path.Combine(Directory.CreateDirectory(Path.Combine(this.folder, topic)).FullName, name + ".tmp");
                File.WriteAllText(temporary, json);
                File.Move(temporary, Path.ChangeExtension(temporary, ".json"));
            }

            return true;
        }

        public void Dispose()
        {
            lock (this.timers)
            {
                this.timers.ForEach(timer => timer.Dispose());
                this.timers.Clear();
            }
        }

        private void Receive(string topicFolder)
        {
            // One read at a time, so a slow handler does not see a file twice.
            lock (this.timers)
            {
                foreach (string file in Directory.GetFiles(topicFolder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                {
                    try
                    {
                        string json = File.ReadAllText(file);
                        File.Delete(file);
                        this.MessageReceived?.Invoke(this, new MessageEventArgs(JsonSerializer.Deserialize<MeasurementCollection>(json, Options)));
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"Message file {file} left out", ex);
                    }
                }
            }
        }
    }
}
