/*
 * Holds one signal group color sample: an identifier, a sample time and a color. The Uid-taking
 * constructors throw ArgumentNullException on a null uid, while the parameterless one leaves Uid
 * null.
 */
using Braroro.Mizar.TC.Libs.DataModels;
using System;

namespace Braroro.Italia.TC.Omnia.GreenSplitManager.DataModel
{
    public class CurrentColor
    {
        public CurrentColor()
        {
        }

        public CurrentColor(string uid)
        {
            this.Uid = uid ?? throw new ArgumentNullException(nameof(uid));
        }

        public CurrentColor(string uid, DateTime sampleTime, SignalGroupMainColor color)
        {
            this.Uid        = uid ?? throw new ArgumentNullException(nameof(uid));
            this.SampleTime = sampleTime;
            this.Color      = color;
        }

        public string Uid { get; set; }

        public DateTime SampleTime { get; set; }

        public SignalGroupMainColor Color { get; set; }
    }
}
