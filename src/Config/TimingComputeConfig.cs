/*
 * Binds the TimingComputeTask settings and derives from the clock the window that each timing
 * computation covers.
 */
using Braroro.Mizar.TC.Libs.Abstractions;
using Braroro.Mizar.TC.Libs.Abstractions.Config;
using Braroro.Mizar.TC.Libs.Abstractions.Extensions;
using Braroro.Mizar.TC.Libs.Abstractions.Util;
using System;

namespace Braroro.Italia.TC.Omnia.GreenSplitManager.Config
{
    [ConfigSection("TimingComputeTask")]
    public class TimingComputeConfig : ITimingComputeConfig
    {
        public bool Enabled { get; set; } = false;

        public int TimingComputePeriod { get; set; }

        public string[] OutputTopics { get; set; }
        public int FeedbackExpiration { get; set; }
        public TimerOptions Timer { get; set; }

        /// <summary>
        /// TimingComputePeriod must be positive, since a zero period makes the modulo throw
        /// DivideByZeroException.
        /// </summary>
        public (int period, DateTime now, DateTime expirationTime, DateTime startTime) GetComputeTimes()
        {
            
            var period = TimingComputePeriod;
            var now = Clock.Now;
            // Seconds and any sub-second part of now are removed, so the window ends on a whole minute.
            var endTime = now.AddMinutes(period - (now.Minute % period)).AddTicks(-(now.Ticks % TimeSpan.TicksPerMinute));
            // startTime opens the period-aligned window that holds now: with period 15 and now
            // 10:07:30 the end is 10:15:00 and the start 10:00:00, while at exactly 10:15:00 the
            // end moves to 10:30:00 and the start to 10:15:00.
            var startTime = endTime.AddMinutes(-period);
            // expirationTime lies FeedbackExpiration minutes before startTime.
            var expirationTime = startTime.SubtractMinutes(FeedbackExpiration);

            return (period, now, expirationTime,  startTime);

        }

    }
}
