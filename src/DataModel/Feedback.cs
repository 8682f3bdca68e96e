/*
 * One stored feedback: an asset, a sample time that closes an interval of Period seconds, and a
 * StartGreen flag.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Braroro.Italia.TC.Omnia.GreenSplitManager.DataModel
{
    public class Feedback
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        public string Asset { get; set; }

        public DateTime SampleTime { get; set; }

        public short Period { get; set; }

        public bool StartGreen { get; set; }

        /// <summary>
        /// Start of the interval, e.g. SampleTime 10:00:40 with Period 30 gives 10:00:10.
        /// </summary>
        public DateTime T1 => SampleTime.AddSeconds(-Period);

        public override string ToString()
        {
            return $"{nameof(Asset)}:{Asset} " +
                   $"{nameof(SampleTime)}:{SampleTime:u} " +
                   $"{nameof(StartGreen)}:{StartGreen} " +
                   $"{nameof(Period)}:{Period}";
        }
    }
}
