/*
 * Filters computed timings down to those that are new or changed, recording each one in the
 * repository along the way.
 */
using Braroro.Mizar.TC.Libs.Abstractions.DataPersistence;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braroro.Italia.TC.Omnia.GreenSplitManager.DataModel
{
    static class RepositoryExtensions
    {
        public static Timing[] CheckSentPreviosly(this IRepository<Timing> timingRepository, Timing[] timings)
        {
            var unsentTimings = new List<Timing>();
            foreach (var timing in timings)
            {
                // Looks up by Asset and SampleTime; a stored timing equal in every field is
                // skipped, so rerunning an unchanged window returns nothing.
                var oldTiming = timingRepository.Get(new object[] { timing.Asset, timing.SampleTime });
                if (oldTiming == null)
                {
                    timingRepository.Add(timing);
                    unsentTimings.Add(timing);
                }
                else if (!oldTiming.Equals(timing))
                {
                    timingRepository.Update(timing);
                    unsentTimings.Add(timing);
                }
            }

            return unsentTimings.ToArray();
        }
    }
}
