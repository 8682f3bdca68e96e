/*
 * One computed green-split result for an asset and window, with field-by-field equality so that a
 * recomputed result can be matched against the stored one.
 */
using System;

namespace Braroro.Italia.TC.Omnia.GreenSplitManager.DataModel
{
    public class Timing
    {
        public string Asset { get; set; }

        /// <summary>
        /// End of the computed window.
        /// </summary>
        public DateTime SampleTime { get; set; }

        /// <summary>
        /// Window length in seconds, as set by ComputeTiming.
        /// </summary>
        public int Period { get; set; }

        public double GreenDuration { get; set; }

        public double NoGreenDuration { get; set; }

        public double GreenPercentage { get; set; }

        /// <summary>
        /// Percentage of the window covered by feedback, as a whole number.
        /// </summary>
        public int Accuracy { get; set; }

        /// <summary>
        /// Compares the doubles exactly, so a change in the fourth decimal counts as different; obj
        /// must not be null.
        /// </summary>
        public bool Equals(Timing obj) => this.Asset == obj.Asset &&
                                          this.SampleTime == obj.SampleTime &&
                                          this.Period == obj.Period &&
                                          this.GreenDuration == obj.GreenDuration &&
                                          this.NoGreenDuration == obj.NoGreenDuration &&
                                          this.GreenPercentage == obj.GreenPercentage &&
                                          this.Accuracy == obj.Accuracy;

        public override bool Equals(object obj) => obj is Timing t && Equals(t);

        /// <summary>
        /// Every hashed field is compared in Equals, so equal timings hash alike.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Asset, SampleTime, Period, GreenDuration, NoGreenDuration, GreenDuration, Accuracy);

        public override string ToString()
        {
            return $"{nameof(Asset)}:{Asset} " +
                   $"{nameof(SampleTime)}:{SampleTime:u} " +
                   $"{nameof(Period)}:{Period} " +
                   $"{nameof(GreenDuration)}:{GreenDuration:N} " +
                   $"{nameof(NoGreenDuration)}:{NoGreenDuration:N} " +
                   $"{nameof(GreenPercentage)}:{GreenPercentage:N} " +
                   $"{nameof(Accuracy)}:{Accuracy}";
        }
    }
}
