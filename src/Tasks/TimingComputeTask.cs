/*
 * Periodically turns stored Feedback into Timing messages. When enabled, a timer runs
 * OnTimerElapsed. Each tick gets the period and cut-off times from config and loads feedbacks up
 * to startPeriod. It then processes them grouped by Asset, in parallel. For each asset it computes
 * timings, filters them with CheckSentPreviosly, and sends them as one MeasurementCollection to
 * the output topics. Only after a successful send are that asset's feedbacks and timings at or
 * before expiration deleted.
 */
using Microsoft.Extensions.Hosting;
using Braroro.Italia.TC.Omnia.GreenSplitManager.Config;
using Braroro.Italia.TC.Omnia.GreenSplitManager.DataModel;
using Braroro.Mizar.TC.Libs.Abstractions.DataPersistence;
using Braroro.Mizar.TC.Libs.Abstractions.Logging;
using Braroro.Mizar.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Mizar.TC.Libs.DataModels;
using Braroro.Mizar.TC.Libs.Messaging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Braroro.Italia.TC.Omnia.GreenSplitManager.Tasks
{
    /// <summary>
    /// Represents a hosted service to compute timing from <seealso cref="Feedback"/> and save at <seealso cref="Timing"/>
    /// </summary>
    public class TimingComputeTask : HostedServiceBase
    {
        private readonly IMessageBroker messageBroker;
        private readonly IRepository<Feedback> feedbackRepository;
        private readonly IRepository<Timing> timingRepository;
        private readonly ITimingComputeConfig config;

        /// <summary>
        /// Initializes a new instance of the <see cref="TimingComputeTask"/> class.
        /// </summary>
        /// <param name="messageBroker">Message Broker.</param>
        /// <param name="feedbackRepository">Feedback Repository.</param>
        /// <param name="timingRepository">Timing Repository.</param>
        /// <param name="config">Config.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public TimingComputeTask(IMessageBroker messageBroker, 
            IRepository<Feedback> feedbackRepository,
            IRepository<Timing> timingRepository,
            ITimingComputeConfig config)
        {
            this.messageBroker          = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            this.feedbackRepository     = feedbackRepository ?? throw new ArgumentNullException(nameof(feedbackRepository));
            this.config                 = config ?? throw new ArgumentNullException(nameof(config));
            this.timingRepository       = timingRepository ?? throw new ArgumentNullException(nameof(timingRepository));
        }

        /// <inheritdoc/>
        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            if (config.Enabled)
            {
                // When disabled, the timer is never started from here.
                this.StartTimer(this.config.Timer);
            }

            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        protected override void OnTimerElapsed(object state)
        {
            (int period, DateTime currentTime, DateTime expiration, DateTime startPeriod) = this.config.GetComputeTimes();

            Logger.Info($"SignalGroup compute timings | CurrentTime:{currentTime} Period:{startPeriod} Expiration:{expiration}");

            // Only feedbacks with SampleTime at or before startPeriod are loaded; later ones wait
            // for a later tick.
            Feedback[] feedbacks = feedbackRepository.GetAll(_ => _.SampleTime <= startPeriod).SetUtcKind();

            Logger.Info($"SignalGroup {feedbacks.Length:N0} active feedbacks on period {startPeriod}");

            // With no feedbacks, the tick ends before the summary log line.
            if (!feedbacks.Any())
            {
                return;
            }

            // These counters are shared by the parallel group bodies, so every update goes through
            // Interlocked.
            int count = 0, sendOK = 0, expired = 0;
            // Each group holds all loaded feedbacks of one asset, and at most 50 assets are
            // processed at once.
            System.Threading.Tasks.Parallel.ForEach(feedbacks.GroupBy(f => f.Asset), new ParallelOptions { MaxDegreeOfParallelism = 50 }, a =>
            {
                // When no timing is computed, this asset's feedbacks are left in place and are
                // loaded again next tick.
                Timing[] timings = a.ComputeTiming(period);

                if (timings.Length == 0)
                {
                    return;
                }

                // When every timing is filtered out here, nothing is sent, counted or deleted for
                // this asset.
                timings = this.timingRepository.CheckSentPreviosly(timings);

                if (timings.Length == 0)
                {
                    return;
                }

                // Counted before sending, so count minus sendOK is the number of timings whose
                // send failed.
                System.Threading.Interlocked.Add(ref count, timings.Length);

                // Deletion happens only after a successful send, so on failure the feedbacks stay
                // and are loaded again next tick.
                if (this.SendTiming(timings))
                {
                    System.Threading.Interlocked.Add(ref sendOK, timings.Length);
                    // Only this group's loaded feedbacks with SampleTime at or before expiration
                    // are deleted; Delete's returned value is summed into expired.
                    System.Threading.Interlocked.Add(ref expired, feedbackRepository.Delete(a.Where(e => e.SampleTime <= expiration)));
                    // Deletes by predicate all stored timings of this asset up to expiration, not
                    // only the ones just sent.
                    timingRepository.Delete(_ => (_.Asset == a.Key) && (_.SampleTime <= expiration));
                }
            });

            // Example: count 10 and sendOK 7 append " 3 not sent correctly." to the line.
            Logger.Info($"SignalGroup Timing created {count:N0} timmings. Send {sendOK:N0} ok."
                + (count != sendOK ? $" {count - sendOK :N0} not sent correctly." : string.Empty)
                + (expired > 0 ? $" Deleted {expired:N0} expired feedbacks" : string.Empty));
        }

        /// <summary>
        /// Send timing messages at the message broker.
        /// </summary>
        /// <param name="timings">The available timings to send.</param>
        /// <returns>True if any timing is send, otherwise false.</returns>
        private bool SendTiming(Timing[] timings)
        {
            // Conversion and log building sit outside the try, so an exception here is not caught
            // below and propagates to the caller.
            Measurement[] measurements = timings.ToMeasurements();

            string log = "SignalGroup Timings: " + timings.ToStringLog() + " | Measures: " + measurements.ToStringLog();

            try
            {
                // A false result from Send and any exception both end in false; only a true result
                // counts as sent.
                if (this.messageBroker.Send(config.OutputTopics, new MeasurementCollection(measurements)))
                {
                    Logger.Trace("Sent correctly: " + log);
                    return true;
                }

                Logger.Warn("Not sent correctly: " + log);
            }
            catch(Exception ex)
            {
                Logger.Warn($"Error on send timming: {ex.Message}. {log}", ex);
            }

            return false;
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Only the broker is disposed; this task never attached a message handler to it.
            if (disposing)
            {
                this.messageBroker?.Dispose();
            }
        }
    };
}
