/*
 * Tests the colour-change task in two ways. One test starts the built program as a separate
 * process, drops a JSON message into its input topic folder, and reads the rows it wrote through a
 * second service provider over the same database file. The other tests build the services
 * in-process and feed a ChangeColorTask through Broker, a fake IMessageBroker that raises
 * MessageReceived on the calling thread, so rows can be checked as soon as Receive returns. Start
 * must run before Feedbacks or Colors are used, because both resolve from the provider that Start
 * creates.
 */
using Braroro.Italia.TC.Omnia.GreenSplitManager.Config;
using Braroro.Italia.TC.Omnia.GreenSplitManager.DataModel;
using Braroro.Italia.TC.Omnia.GreenSplitManager.Tasks;
using Braroro.Mizar.TC.Libs.Abstractions.DataPersistence;
using Braroro.Mizar.TC.Libs.DataModels;
using Braroro.Mizar.TC.Libs.Messaging;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Braroro.Italia.TC.Omnia.GreenSplitManager.Tests
{
    public class ChangeColorTaskTests
    {
        /// <summary>
        /// These are the raw SignalGroupColors values Red (1), Green (3) and Dark (6); Dark's main
        /// colour is NoInformation, and each one is sent as a sample's Value.
        /// </summary>
        private const int Red = 1, Green = 3, Dark = 6;

        /// <summary>
        /// Expected rows print only HH:mm:ss, so T0 prints as 10:00:00 and, for example, T0 plus
        /// 150 seconds prints as 10:02:30.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// This is null until Start runs, so the Feedbacks and Colors properties throw if a test
        /// reads them first.
        /// </summary>
        private ServiceProvider services;
        private readonly Broker broker = new Broker();

        /// <summary>
        /// Starts the task over a new database, fed by <see cref="broker"/>.
        /// </summary>
        private void Start()
        {
            // Each call makes a new folder, so every test gets an empty database file.
            this.services = TestProgram.Services(Path.Combine(TestProgram.NewFolder(), "test.db"));
            // With ForcedSaveState at 60, the second test expects a steady green to be saved at 90
            // seconds but not at 30 seconds.
            new ChangeColorTask(this.broker, this.Feedbacks, this.Colors, new ChangeColorConfig { Enabled = true, ForcedSaveState = 60 })
                .StartAsync(default).Wait();
        }

        private IRepository<Feedback> Feedbacks => this.services.GetRequiredService<IRepository<Feedback>>();

        private IRepository<CurrentColor> Colors => this.services.GetRequiredService<IRepository<CurrentColor>>();

        [Fact]
        public void SamplesDroppedIntoTheInputTopicBecomeFeedbackRows()
        {
            using TestProgram program = new TestProgram();
            // SG-1's samples are deliberately out of order. The expected rows match them taken in
            // time order: Red at 10:00:00 seeds the asset, Green at 10:01:00 closes a 60-second
            // non-green period, and Red at 10:01:30 closes a 30-second green period.
            program.Drop(TestProgram.Message(
                ("SG-1", new[] { (T0.AddSeconds(60), Green), (T0, Red), (T0.AddSeconds(90), Red) }),
                ("SG-2", new[] { (T0, Green), (T0.AddSeconds(45), Red) })));

            using ServiceProvider rows = TestProgram.Services(program.Database);
            // A second provider over the child process's database file reads what the process
            // wrote.
            IRepository<Feedback> feedbacks = rows.GetRequiredService<IRepository<Feedback>>();
            // The process finds the message by polling its broker folder, so the rows appear only
            // after a delay.
            TestProgram.WaitFor(() => feedbacks.GetAll(_ => true).Length == 3);

            // Sorting the formatted strings makes the check independent of the order in which rows
            // come back.
            Assert.Equal(
                new[] { "SG-1 10:01:00 60 False", "SG-1 10:01:30 30 True", "SG-2 10:00:45 45 True" },
                feedbacks.GetAll(_ => true).Select(f => $"{f.Asset} {f.SampleTime:HH:mm:ss} {f.Period} {f.StartGreen}").OrderBy(f => f));
            Assert.Equal(SignalGroupMainColor.Red, rows.GetRequiredService<IRepository<CurrentColor>>().Get("SG-2").Color);
        }

        [Fact]
        public void ColourChangesAndForcedSavesWriteFeedback()
        {
            this.Start();
            // Red at 0 seconds seeds the asset. Green at 60 seconds gives the 60-second False row.
            // Green at 90 seconds adds nothing. Green at 150 seconds, 90 seconds into the green,
            // gives the forced save. Red at 160 seconds closes the remaining 10 seconds.
            this.broker.Receive("SG-1", (T0, Red), (T0.AddSeconds(60), Green), (T0.AddSeconds(90), Green), (T0.AddSeconds(150), Green), (T0.AddSeconds(160), Red));

            // The steady green writes nothing at 30 s and a forced save at 90 s.
            Assert.Equal(
                new[] { "10:01:00 60 False", "10:02:30 90 True", "10:02:40 10 True" },
                this.Feedbacks.GetAll(_ => true).Select(f => $"{f.SampleTime:HH:mm:ss} {f.Period} {f.StartGreen}").OrderBy(f => f));
            CurrentColor current = this.Colors.Get("SG-1");
            Assert.Equal((T0.AddSeconds(160), SignalGroupMainColor.Red), (current.SampleTime, current.Color));
        }

        [Fact]
        public void SamplesThatChangeNothingAreLeftOut()
        {
            this.Start();
            // Dark alone maps to NoInformation, and the test expects no stored colour.
            this.broker.Receive("SG-1", (T0, Dark));
            Assert.Null(this.Colors.Get("SG-1"));

            // The colour here is valid, but the measurement type is TrafficLightSignalGroup rather
            // than the LockRelayState that Receive sends, and the test expects it to be ignored.
            this.broker.Raise(new Measurement { AssociatedAsset = "SG-1", Type = MeasurementType.TrafficLightSignalGroup, Samples = Broker.Samples((T0, Red)) });
            Assert.Null(this.Colors.Get("SG-1"));

            // Once seeded, samples at or before the stored time are discarded.
            this.broker.Receive("SG-1", (T0, Red));
            // Both samples are at or before the stored T0, so the test expects neither to change
            // anything.
            this.broker.Receive("SG-1", (T0, Green), (T0.AddSeconds(-10), Green));
            // After seeding, a later Dark sample is still expected to leave the stored Red at T0
            // unchanged and to write no row.
            this.broker.Receive("SG-1", (T0.AddSeconds(5), Dark));

            Assert.Empty(this.Feedbacks.GetAll(_ => true));
            CurrentColor current = this.Colors.Get("SG-1");
            Assert.Equal((T0, SignalGroupMainColor.Red), (current.SampleTime, current.Color));
        }

        /// <summary>
        /// Hands messages straight to the subscribed task.
        /// </summary>
        private sealed class Broker : IMessageBroker
        {
            public event EventHandler<MessageEventArgs> MessageReceived;

            /// <summary>
            /// Each sample is typed SignalColor in MainColor units and carries the raw colour
            /// number as its Value.
            /// </summary>
            public static Sample[] Samples(params (DateTime Time, int Color)[] samples)
            {
                return samples.Select(s => new Sample { SampleTime = s.Time, Value = s.Color, Type = new SampleTypeInfo(SampleType.SignalColor, SampleUnitType.MainColor) }).ToArray();
            }

            public void Receive(string asset, params (DateTime Time, int Color)[] samples)
            {
                this.Raise(new Measurement { AssociatedAsset = asset, Type = MeasurementType.LockRelayState, Samples = Samples(samples) });
            }

            public void Raise(Measurement measurement)
            {
                // Each call delivers a single measurement in its own collection and runs the
                // handlers before returning.
                this.MessageReceived?.Invoke(this, new MessageEventArgs(new MeasurementCollection(new[] { measurement })));
            }

            /// <summary>
            /// Topics are ignored, because every raised message goes straight to the handlers.
            /// </summary>
            public void Subscribe(string topic)
            {
            }

            /// <summary>
            /// Outgoing messages are discarded, so these tests check only the stored rows.
            /// </summary>
            public bool Send(string[] topics, object message) => true;

            public void Dispose()
            {
            }
        }
    }
}
