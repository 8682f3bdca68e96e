/*
 * Tests the green split computation from end to end and in its parts. One test runs the program on
 * a timer: it drops a message, waits for JSON files in the output topic and checks the timings
 * they hold. The other tests call the extension methods directly: bucketing into hour-aligned
 * windows, weighting phases that cross a window edge, filtering out timings already sent, and
 * deriving the compute window.
 */
using Braroro.Italia.TC.Omnia.GreenSplitManager.Config;
using Braroro.Italia.TC.Omnia.GreenSplitManager.DataModel;
using Braroro.Mizar.TC.Libs.Abstractions.DataPersistence;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace Braroro.Italia.TC.Omnia.GreenSplitManager.Tests
{
    public class TimingComputeTaskTests
    {
        /// <summary>
        /// These are the signal state codes used in the dropped messages. In the expected values, a
        /// phase that starts at 3 counts as green and a phase that starts at 1 counts as not green.
        /// </summary>
        private const int Red = 1, Green = 3;

        [Fact]
        public void FeedbackOfAPastWindowIsPublishedOnceAsTimings()
        {
            using TestProgram program = new TestProgram(
                ("TimingComputeTask__Timer__DueTime", "00:00:03"),
                ("TimingComputeTask__Timer__Period", "00:00:01"));
            DateTime now = DateTime.UtcNow;
            // Floors the current time to the last quarter hour and drops the seconds. For example,
            // at 10:37:12 this gives end 10:30 and start 10:15, so every change below falls in the
            // last completed window.
            DateTime end = now.Date.AddHours(now.Hour).AddMinutes(now.Minute - (now.Minute % 15));
            DateTime start = end.AddMinutes(-15);
            program.Drop(TestProgram.Message(
                ("SG-1", new[] { (start.AddSeconds(60), Red), (start.AddSeconds(120), Green), (start.AddSeconds(150), Red), (start.AddSeconds(210), Green), (start.AddSeconds(240), Red) }),
                ("SG-2", new[] { (start.AddSeconds(60), Green), (start.AddSeconds(105), Red), (start.AddSeconds(120), Green) })));

            string output = program.Topic(TestProgram.OutputTopic);
            TestProgram.WaitFor(() => Directory.Exists(output) && Directory.GetFiles(output, "*.json").Length == 2);
            // With a one-second period, this pause lets the timer tick a few more times. The
            // assertion below expects exactly two entries, so it fails if any later tick publishes
            // the same window again.
            Thread.Sleep(2500);

            string[] published = Directory.GetFiles(output, "*.json").Select(file =>
            {
                // Single() fails if a file holds more than one measurement.
                JsonElement measurement = JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("Items").EnumerateArray().Single();
                return $"{measurement.GetProperty("AssociatedAsset")} {measurement.GetProperty("MeasurementTime").GetDateTime() == end} "
                    + string.Join(" ", measurement.GetProperty("Samples").EnumerateArray().Select(s => $"{s.GetProperty("Value")}/{s.GetProperty("Accuracy")}"));
            }).OrderBy(p => p).ToArray();
            // SG-1 has closed green phases of 30 and 30 seconds and closed red phases of 60 and
            // 60, so 30/(30+60) gives 33.3333. SG-2 has 45 seconds of green and 15 of red, giving
            // 75. The last change of each group has no later change, so it adds nothing.
            Assert.Equal(new[] { "SG-1 True 30/20 60/20 33.3333/20", "SG-2 True 45/7 15/7 75/7" }, published);
        }

        [Fact]
        public void FeedbackIsBucketedIntoWindowsAlignedToTheHour()
        {
            // Each timing is stamped with the end of its window. The feedback at 10:07 gives
            // 10:15, and the one at 23:52 rolls over to 00:00 on the 14th.
            DateTime day = new DateTime(2026, 12, 13, 0, 0, 0, DateTimeKind.Utc);
            Feedback[] feedbacks = new[] { (10 * 60) + 7, (10 * 60) + 15, (23 * 60) + 52 }
                .Select(minute => new Feedback { Asset = "SG-1", SampleTime = day.AddMinutes(minute), Period = 30, StartGreen = minute != (10 * 60) + 15 })
                .ToArray();

            // The red phase ending on the 10:15 boundary belongs to the window that starts there,
            // where it covers nothing, so it neither counts at 10:15 nor makes a timing at 10:30.
            Assert.Equal(
                new[] { "13 10:15 30 0", "14 00:00 30 0" },
                feedbacks.ComputeTiming(15).Select(t => $"{t.SampleTime:dd HH:mm} {t.GreenDuration} {t.NoGreenDuration}"));
        }

        [Fact]
        public void PhasesCrossingTheWindowCountByTheirShare()
        {
            DateTime start = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);
            Feedback[] feedbacks = new[]
            {
                new Feedback { SampleTime = start.AddSeconds(10), Period = 40, StartGreen = true },
                new Feedback { SampleTime = start.AddSeconds(300), Period = 30, StartGreen = true },
                new Feedback { SampleTime = start.AddSeconds(330), Period = 30, StartGreen = true },
                new Feedback { SampleTime = start.AddSeconds(400), Period = 70, StartGreen = false },
                new Feedback { SampleTime = start.AddSeconds(920), Period = 40, StartGreen = false },
                new Feedback { SampleTime = start.AddSeconds(-5), Period = 40, StartGreen = false },
            };

            // SampleTime is treated as the end of a phase that lasted Period seconds. The phase
            // from -30s to +10s keeps 10 of 40 seconds (weight 0.25). The phase from 880s to 920s
            // keeps 20 of 40 (weight 0.5). The phase ending at -5s lies wholly before the window
            // and is dropped.
            DataToCollect[] data = feedbacks.GetDataToCollect(start, start.AddMinutes(15));

            Assert.Equal(new[] { "10 0.25", "30 1", "30 1", "70 1", "20 0.5" }, data.Select(d => $"{d.Seconds} {d.Weight}"));
            Timing timing = data.ComputeTiming("SG-1", start, start.AddMinutes(15));
            // Each duration is the sum of the seconds over the sum of the weights. Green: 70/2.25
            // = 31.1111. Not green: 90/1.5 = 60. Percentage: 31.1111/91.1111 = 34.1463.
            Assert.Equal((31.1111, 60, 34.1463, 18), (timing.GreenDuration, timing.NoGreenDuration, timing.GreenPercentage, timing.Accuracy));
        }

        [Fact]
        public void OnlyNewOrChangedTimingsAreLeftToSend()
        {
            using ServiceProvider services = TestProgram.Services(Path.Combine(TestProgram.NewFolder(), "test.db"));
            IRepository<Timing> repository = services.GetRequiredService<IRepository<Timing>>();
            Func<double, Timing> timing = green => new Timing { Asset = "SG-1", SampleTime = new DateTime(2026, 12, 13, 10, 15, 0, DateTimeKind.Utc), Period = 900, GreenDuration = green };

            // A timing counts as new until the same asset, sample time and values are stored.
            // Changing GreenDuration makes it pending again and overwrites the stored row.
            Assert.Single(repository.CheckSentPreviosly(new[] { timing(30) }));
            Assert.Empty(repository.CheckSentPreviosly(new[] { timing(30) }));
            Assert.Single(repository.CheckSentPreviosly(new[] { timing(31) }));
            Assert.Equal(31, repository.Get("SG-1", timing(0).SampleTime).GreenDuration);
        }

        [Fact]
        public void ComputeTimesEndAtTheStartOfTheCurrentWindow()
        {
            (int period, DateTime now, DateTime expiration, DateTime start) = new TimingComputeConfig { TimingComputePeriod = 15, FeedbackExpiration = 60 }.GetComputeTimes();

            // Start falls on a quarter-hour boundary with zero seconds, and expiration lies
            // FeedbackExpiration minutes before start.
            Assert.Equal((15, 0, 0), (period, start.Minute % 15, start.Second));
            Assert.InRange(now - start, TimeSpan.Zero, TimeSpan.FromMinutes(15));
            Assert.Equal(start.AddMinutes(-60), expiration);
        }
    }
}
