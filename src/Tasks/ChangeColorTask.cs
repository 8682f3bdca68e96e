/*
 * Turns measured signal colors into Feedback records. When enabled, it subscribes to the
 * configured input topic. Each received MeasurementCollection is reduced to LockRelayState
 * measurements that have samples. For each measurement, under a lock keyed by its AssociatedAsset,
 * the signal color samples are converted with ToDto and passed to AddSample in time order.
 * AddSample compares each sample with the CurrentColor stored for its Uid. It writes a Feedback
 * and replaces the stored sample when the color changes, or when the same color has lasted
 * ForcedSaveState seconds.
 */
using Microsoft.Extensions.Hosting;
using Braroro.Italia.TC.Omnia.GreenSplitManager.Config;
using Braroro.Italia.TC.Omnia.GreenSplitManager.DataModel;
using Braroro.Mizar.TC.Libs.Abstractions.DataPersistence;
using Braroro.Mizar.TC.Libs.Abstractions.Logging;
using Braroro.Mizar.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Mizar.TC.Libs.Abstractions.Util;
using Braroro.Mizar.TC.Libs.DataModels;
using Braroro.Mizar.TC.Libs.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Braroro.Italia.TC.Omnia.GreenSplitManager.Tasks
{
    /// <summary>
    /// Represents a hosted service to consume Measurement messages to save measured color changed and generate <see cref="Feedback"/>.
    /// </summary>
    public class ChangeColorTask : HostedServiceBase
    {
        private readonly IMessageBroker messageBroker;
        private readonly IRepository<CurrentColor> currentRepository;
        private readonly IRepository<Feedback> feedbackRepository;
        private readonly IChangeColorConfig config;

        /// <summary>
        /// Keyed lock taken around each measurement's sample batch, with AssociatedAsset as the
        /// key, so the read-compare-update steps in AddSample for one asset are not interleaved
        /// with another batch for the same key.
        /// </summary>
        private readonly MultipleLock locks = new MultipleLock();

        /// <summary>
        /// Initializes a new instance of the <see cref="ChangeColorTask"/> class.
        /// </summary>
        /// <param name="messageBroker">Message Broker.</param>
        /// <param name="feedbackRepository">Feedback Repository.</param>
        /// <param name="currentRepository">Current Color Repository.</param>
        /// <param name="config">Config.</param>
        /// <exception cref="ArgumentNullException"></exception>
        public ChangeColorTask(IMessageBroker messageBroker,
            IRepository<Feedback> feedbackRepository,
            IRepository<CurrentColor> currentRepository,
            IChangeColorConfig config)
        {
            this.messageBroker      = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            this.currentRepository  = currentRepository ?? throw new ArgumentNullException(nameof(currentRepository));
            this.feedbackRepository = feedbackRepository ?? throw new ArgumentNullException(nameof(feedbackRepository));
            this.config             = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <inheritdoc/>
        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // When disabled, no handler is attached and the task completes at once, so nothing is
            // ever stored or fed back.
            if (this.config.Enabled)
            {
                // The handler is attached before subscribing so that messages arriving right after
                // Subscribe already have a receiver.
                this.messageBroker.MessageReceived += this.MessageReceived;
                this.messageBroker.Subscribe(config.InputTopic);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Callback message received.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Message.</param>
        private void MessageReceived(object sender, MessageEventArgs e)
        {
            // The cast requires every message on the input topic to be a MeasurementCollection. A
            // null Samples gives null > 0, which is false, so such measurements are dropped
            // together with empty ones.
            List<Measurement> measurements = ((MeasurementCollection)e.Message).Items
                .Where(m => m.Type == MeasurementType.LockRelayState
                    && m.Samples?.Count() > 0).ToList();

            if (!measurements.Any())
            {
                return;
            }

            foreach(Measurement m in measurements)
            {
                this.locks.Lock(m.AssociatedAsset, key =>
                {
                    // Sorting by SampleTime matters because each AddSample call may replace the
                    // stored sample that the next call compares against.
                    m.Samples.Where(s => s.IsSignalColor())
                        .Select(s => s.ToDto(m.AssociatedAsset))
                        .OrderBy(s => s.SampleTime)
                        .ToList()
                        .ForEach(s => AddSample(s));
                    return;
                });
            }
        }

        /// <summary>
        /// Add the new measured signal group color at the group process.
        /// </summary>
        /// <param name="newSample">The new sample measured.</param>
        private void AddSample(CurrentColor newSample)
        {
            string log = $"SignalGroup {newSample.Uid} |";

            // Read before the NoInformation check; a null result means no sample has been stored
            // yet for this Uid.
            CurrentColor previous = this.currentRepository.Get(newSample.Uid)?.SetUtcKind();

            // NoInformation neither seeds nor replaces the stored sample, so the next real color
            // is compared with the last real one.
            if (newSample.Color == SignalGroupMainColor.NoInformation)
            {
                Logger.Debug($"{log}NoInformation");
                return;
            }

            // The first sample for a Uid only seeds the store; no Feedback is written because no
            // earlier color exists to close a period.
            if (previous is null)
            {
                this.currentRepository.Add(newSample);
                Logger.Debug($"{log}Added first element: {newSample.SampleTime}, Color: {newSample.Color}");
                return;
            }

            // A sample that fails the time check against the stored one is dropped and neither
            // repository is touched.
            if (!(newSample, previous).IsValidTime(out Exception invalidTimeException))
            {
                Logger.Debug(log + invalidTimeException.Message + " | Discard current sample.");
                return;
            }

            if (previous.Color == newSample.Color)
            {
                // Example: stored at t=0s with ForcedSaveState 60. A sample at t=59s is skipped
                // and the stored time stays at 0s, so the sample at t=60s triggers the save.
                if (previous.SampleTime.AddSeconds(this.config.ForcedSaveState) <= newSample.SampleTime)
                {
                    Logger.Debug($"{log}Current sample are expired. Save feeback for {newSample.Color} with new sample time {newSample.SampleTime}.");
                    // Previous and new colors are equal here, so StartGreen just reports whether
                    // that unchanged color is green.
                    this.feedbackRepository.Add(new Feedback
                    {
                        Asset       = newSample.Uid, 
                        Period      = (newSample, previous).GetPeriod(),
                        SampleTime  = newSample.SampleTime,
                        StartGreen  = (newSample.Color == SignalGroupMainColor.Green)
                    });
                    // Moving the stored time forward makes the next forced save wait another
                    // ForcedSaveState seconds.
                    this.currentRepository.Update(newSample);
                }

                return;
            }

            Logger.Debug($"{log}Current sample color changed. Save feeback {previous.Color} -> {newSample.Color}.");

            // On a change, StartGreen reports whether the color that just ended was green, and
            // SampleTime is the moment of the change.
            this.feedbackRepository.Add(new Feedback
            {
                Asset       = newSample.Uid,
                Period      = (newSample, previous).GetPeriod(),
                SampleTime  = newSample.SampleTime,
                StartGreen  = (previous.Color == SignalGroupMainColor.Green)
            });
            // The new color becomes the baseline for the next sample of this Uid.
            this.currentRepository.Update(newSample);
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The handler is removed before the broker is disposed.
            if (disposing && this.messageBroker != null)
            {
                this.messageBroker.MessageReceived -= this.MessageReceived;
                this.messageBroker.Dispose();
            }
        }
    };
}
