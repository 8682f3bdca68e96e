/*
 * Read-only view of the timing-compute settings, with GetComputeTimes turning the period, clock
 * and feedback expiration into the times a computation uses.
 */
using Braroro.Mizar.TC.Libs.Abstractions.Util;
using System;

namespace Braroro.Italia.TC.Omnia.GreenSplitManager.Config
{
    public interface ITimingComputeConfig
    {
        bool Enabled { get; }

        int TimingComputePeriod { get; }

        string[] OutputTopics { get; }

        int FeedbackExpiration { get; }

        TimerOptions Timer { get; }

        (int period, DateTime now, DateTime expirationTime, DateTime startTime) GetComputeTimes();
    }
}
