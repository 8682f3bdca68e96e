/*
 * Turns stored feedback into green-split timings and outgoing measurements. Feedback is grouped
 * into period-aligned windows, GetDataToCollect clips each window's feedback into weighted shares,
 * and the DataToCollect overload averages them into one Timing, which ToMeasurement expands into
 * three samples. Other helpers check, convert and UTC-label CurrentColor values, with tuples
 * ordered as (current, last).
 */
using Braroro.Mizar.TC.Libs.Abstractions;
using Braroro.Mizar.TC.Libs.Abstractions.Extensions;
using Braroro.Mizar.TC.Libs.DataModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braroro.Italia.TC.Omnia.GreenSplitManager.DataModel
{
    public static class DataExtensions
    {
        /// <summary>
        /// SpecifyKind only relabels each SampleTime as UTC without shifting its clock value.
        /// </summary>
        public static Feedback[] SetUtcKind(this Feedback[] feedbacks)
        {
            return feedbacks.ForEachItem(a =>
                {
                    a.SampleTime = DateTime.SpecifyKind(a.SampleTime, DateTimeKind.Utc);
                }).ToArray();
        }

        /// <summary>
        /// Grouping ignores Asset, so each window's Timing takes the asset of its first feedback;
        /// the per-window overload returns null for a window without usable feedback.
        /// </summary>
        public static Timing[] ComputeTiming(this IEnumerable<Feedback> source, int period)
        {
            return source.GroupBy(x =>
                {
                    // With period 15, 10:07:40 gives gap 8 and reference 10:15:40, so the window
                    // is 10:00–10:15; 10:15:00 gives gap 15, so a sample on a boundary falls in
                    // 10:15–10:30; 10:50 gives 11:00, key hour 11 and minute 0, window
                    // 10:45–11:00.
                    var quarterPeriodMinuteGap = period - (x.SampleTime.Minute % period);
                    var referenceTime = x.SampleTime.AddMinutes(quarterPeriodMinuteGap);
                    return new
                    {
                        HourReferenceQuarter = referenceTime.Minute,
                        Date = referenceTime.Date,
                        Hour = referenceTime.Hour,
                    };
                })
                .Select(feedbacksGroup => feedbacksGroup.ComputeTiming(
                            feedbacksGroup.Key.Date.AddHours(feedbacksGroup.Key.Hour).AddMinutes(feedbacksGroup.Key.HourReferenceQuarter - period),
                            feedbacksGroup.Key.Date.AddHours(feedbacksGroup.Key.Hour).AddMinutes(feedbacksGroup.Key.HourReferenceQuarter))).WhereNotNull().ToArray();
        }

        public static Timing ComputeTiming(this IEnumerable<Feedback> source, DateTime startTime, DateTime endTime)
        {
            return source.GetDataToCollect(startTime, endTime).ComputeTiming(source.First().Asset, startTime, endTime);
        }

        /// <summary>
        /// A feedback wholly inside the window adds Period seconds and weight 1, and a clipped one
        /// adds its inside seconds and that fraction of a weight, so seconds over weight is an
        /// average phase length per color.
        /// </summary>
        public static Timing ComputeTiming(this DataToCollect[] dataToCollect, string asset, DateTime startTime, DateTime endTime)
        {
            var greenSeconds = dataToCollect.Where(a => a.StartGreen).Sum(a => a.Seconds);
            var totalGreenWeight = dataToCollect.Where(a => a.StartGreen).Sum(a => a.Weight);
            var greenDurationSeconds = totalGreenWeight != 0 ? greenSeconds / totalGreenWeight : 0;

            var noGreenSeconds = dataToCollect.Where(a => !a.StartGreen).Sum(a => a.Seconds);
            var totalNoGreenWeight = dataToCollect.Where(a => !a.StartGreen).Sum(a => a.Weight);
            var noGreenDurationSeconds = totalNoGreenWeight != 0 ? noGreenSeconds / totalNoGreenWeight : 0;

            var period = Convert.ToInt32((endTime - startTime).TotalSeconds);
            // Accuracy is the percentage of the window covered by feedback: a 900 s window with
            // green 360 s over weight 12 (30 s) and non-green 450 s over weight 10 (45 s) gives
            // 90, with a green percentage of 40.
            var percentageAccuracy = 100 * (greenSeconds + noGreenSeconds) / period;

            var totalTimings = noGreenDurationSeconds + greenDurationSeconds;
            var greenPercentage = totalTimings != 0 ? (greenDurationSeconds / totalTimings) * 100 : 0;
            
            // Null when both averaged durations are zero, such as when no feedback falls in the
            // window.
            if(greenPercentage == 0 && greenDurationSeconds == 0 && noGreenDurationSeconds == 0)
            {
                return null;
            }

            // Durations and percentage are truncated to four decimals; SampleTime is the window
            // end.
            return new Timing
            {
                Asset = asset,
                SampleTime = endTime,
                Period = period,
                GreenDuration = Math.Round(greenDurationSeconds, 4, MidpointRounding.ToZero),
                NoGreenDuration = Math.Round(noGreenDurationSeconds, 4, MidpointRounding.ToZero),
                GreenPercentage = Math.Round(greenPercentage, 4, MidpointRounding.ToZero),
                Accuracy = Convert.ToInt32(percentageAccuracy),
            };
        }

        /// <summary>
        /// The three samples share period, time and accuracy: green seconds, non-green seconds and
        /// green percentage.
        /// </summary>
        public static List<Sample> ToSamples(this Timing timing)
        {
            return new List<Sample>
            {
                new Sample
                {
                    Period =timing.Period,
                    SampleTime = timing.SampleTime,
                    Type = new SampleTypeInfo(SampleType.GreenSplitTime, SampleUnitType.Second),
                    Value =timing.GreenDuration,
                    Accuracy = timing.Accuracy,
                },
                 new Sample
                 {
                    Period =timing.Period,
                     SampleTime = timing.SampleTime,
                     Type = new SampleTypeInfo(SampleType.NoGreenSplitTime, SampleUnitType.Second),
                     Value =timing.NoGreenDuration,
                     Accuracy = timing.Accuracy,
                 },
                  new Sample
                  {
                     Period =timing.Period,
                      SampleTime = timing.SampleTime,
                      Type = new SampleTypeInfo(SampleType.GreenSplitPercentage, SampleUnitType.PercentageUnit),
                      Value =timing.GreenPercentage,
                      Accuracy = timing.Accuracy,
                  },
            };
        }


        /// <summary>
        /// Keeps feedback whose interval T1..SampleTime ends at or after the window start and
        /// starts no later than its end, then clips it: in window 10:00–10:15, a 60 s feedback
        /// ending 10:00:20 gives 20 s and weight 1/3, and one running 10:14:30–10:15:30 gives 30 s
        /// and weight 0.5.
        /// </summary>
        public static DataToCollect[] GetDataToCollect(this IEnumerable<Feedback> source, DateTime startTime, DateTime endTime)
        {
            return source.Where(s=> s.SampleTime >= startTime && s.T1 <= endTime).OrderBy(f=>f.SampleTime).Select(s =>
           {
               // This case is checked first, so an interval that also runs past the window end is
               // measured from the window start to SampleTime.
               if (s.T1 < startTime)
               {
                   var seconds = (float)(s.SampleTime - startTime).TotalSeconds;
                   return new DataToCollect
                   {
                       Seconds = seconds,
                       Weight = seconds / s.Period,
                       StartGreen = s.StartGreen,
                   };
               }
               else
               {
                   if (s.SampleTime > endTime)
                   {
                       var seconds = (float)(endTime - s.T1).TotalSeconds;
                       return new DataToCollect
                       {
                           Seconds = seconds,
                           Weight = seconds / s.Period,
                           StartGreen = s.StartGreen,
                       };
                   }
                   else
                   {
                       // Wholly inside the window: the full Period counts, with weight 1.
                       return new DataToCollect
                       {
                           Seconds = s.Period,
                           Weight = 1.0,
                           StartGreen = s.StartGreen,
                       };
                   }
               }
           }).ToArray();


        }

        public static Measurement[] ToMeasurements(this Timing[] timings)
        {
            return timings.Select(t => t.ToMeasurement()).ToArray();
        }

        /// <summary>
        /// One TrafficLightSignalGroup measurement per Timing, stamped with the window end.
        /// </summary>
        public static Measurement ToMeasurement(this Timing timing)
        {
            return new Measurement
            {
                AssociatedAsset = timing.Asset,
                MeasurementTime = timing.SampleTime,
                Type = MeasurementType.TrafficLightSignalGroup,
                Samples = timing.ToSamples(),
            };
        }

        /// <summary>
        /// Casts the numeric value to SignalGroupColors and maps it through
        /// SignalGroupMainColorAttribute.
        /// </summary>
        public static CurrentColor ToDto(this Sample sample, string uid)
        {
            return new CurrentColor
            {
                Uid = uid,
                SampleTime = sample.SampleTime,
                Color = SignalGroupMainColorAttribute.GetColor((SignalGroupColors)sample.Value),
            };
        }

        /// <summary>
        /// Seconds from Item2 (last) to Item1 (current), e.g. 10:00:00 to 10:00:35 gives 35;
        /// Convert.ToInt16 throws OverflowException past 32767.
        /// </summary>
        public static short GetPeriod(this (CurrentColor, CurrentColor) tuple)
        {
            return Convert.ToInt16((tuple.Item1.SampleTime - tuple.Item2.SampleTime).TotalSeconds);
        }

        /// <summary>
        /// A sample whose value equals the default is rejected like a missing one, as is any type
        /// other than SignalColor in MainColor units.
        /// </summary>
        public static bool IsSignalColor(this Sample sample)
        {
            return sample != null
                    && sample.Value != default
                    && sample.Type != default
                    && sample.Type.Type == SampleType.SignalColor
                    && sample.Type.Unit == SampleUnitType.MainColor;
        }

        /// <summary>
        /// Changes and returns the same instance, allowing chaining.
        /// </summary>
        public static CurrentColor SetUtcKind(this CurrentColor signalColor)
        {
            signalColor.SampleTime = DateTime.SpecifyKind(signalColor.SampleTime, DateTimeKind.Utc);
            return signalColor;
        }

        /// <summary>
        /// Valid only when Item1 is strictly later than Item2; otherwise ex carries an
        /// ArgumentException describing both samples, and on success it is null.
        /// </summary>
        public static bool IsValidTime(this (CurrentColor, CurrentColor) tuple, out Exception ex)
        {
            if (tuple.Item2.SampleTime > tuple.Item1.SampleTime)
            {
                ex = new ArgumentException($"Last Sample: SampleTime {tuple.Item2.SampleTime}, Color: {tuple.Item2.Color}; Current Sample: {tuple.Item1.SampleTime}, Color: {tuple.Item1.Color}");
                return false;
            }

            if (tuple.Item1.SampleTime == tuple.Item2.SampleTime)
            {
                ex = new ArgumentException($"Samples have the same sample time: SampleTime {tuple.Item2.SampleTime}, Color: {tuple.Item2.Color}");
                return false;
            }

            ex = null;

            return true;
        }
    }
}
