// Stand-in for the maker's Braroro.Mizar.TC.Libs.DataModels.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Braroro.Mizar.TC.Libs.DataModels
{
    /// <summary>
    /// Samples measured on one asset.
    /// </summary>
    public class Measurement
    {
        public string AssociatedAsset { get; set; }

        public DateTime MeasurementTime { get; set; }

        public MeasurementType Type { get; set; }

        public IEnumerable<Sample> Samples { get; set; }
    }

    /// <summary>
    /// What a measurement measures.
    /// </summary>
    public enum MeasurementType
    {
        LockRelayState,
        TrafficLightSignalGroup,
    }

    /// <summary>
    /// One measured value.
    /// </summary>
    public class Sample
    {
        /// <summary>
        /// Gets or sets the seconds the value covers.
        /// </summary>
        public int Period { get; set; }

        public DateTime SampleTime { get; set; }

        public SampleTypeInfo Type { get; set; }

        public double Value { get; set; }

        public int Accuracy { get; set; }
    }

    /// <summary>
    /// What a sample's value is and its unit.
    /// </summary>
    public class SampleTypeInfo
    {
        public SampleTypeInfo(SampleType type, SampleUnitType unit)
        {
            this.Type = type;
            this.Unit = unit;
        }

        public SampleType Type { get; }

        public SampleUnitType Unit { get; }
    }

    /// <summary>
    /// What a sample's value is.
    /// </summary>
    public enum SampleType
    {
        SignalColor,
        GreenSplitTime,
        NoGreenSplitTime,
        GreenSplitPercentage,
    }

    /// <summary>
    /// The unit of a sample's value.
    /// </summary>
    public enum SampleUnitType
    {
        MainColor,
        Second,
        PercentageUnit,
    }

    /// <summary>
    /// The main colour of a signal group.
    /// </summary>
    public enum SignalGroupMainColor
    {
        NoInformation,
        Red,
        Amber,
        Green,
    }

    /// <summary>
    /// The raw colour a signal-colour sample carries, each marked with its main colour.
    /// </summary>
    public enum SignalGroupColors
    {
        [SignalGroupMainColor(SignalGroupMainColor.Red)]
        Red = 1,

        [SignalGroupMainColor(SignalGroupMainColor.Amber)]
        RedAmber,

        [SignalGroupMainColor(SignalGroupMainColor.Green)]
        Green,

        [SignalGroupMainColor(SignalGroupMainColor.Amber)]
        Amber,

        [SignalGroupMainColor(SignalGroupMainColor.Amber)]
        FlashingAmber,

        [SignalGroupMainColor(SignalGroupMainColor.NoInformation)]
        Dark,
    }

    /// <summary>
    /// Marks a raw colour with its main colour.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SignalGroupMainColorAttribute : Attribute
    {
        public SignalGroupMainColorAttribute(SignalGroupMainColor color)
        {
            this.Color = color;
        }

        public SignalGroupMainColor Color { get; }

        /// <summary>
        /// The main colour the raw colour is marked with; NoInformation for an unknown value.
        /// </summary>
        public static SignalGroupMainColor GetColor(SignalGroupColors color)
        {
            return typeof(SignalGroupColors).GetField(color.ToString())?.GetCustomAttribute<SignalGroupMainColorAttribute>()?.Color
                ?? SignalGroupMainColor.NoInformation;
        }
    }

    /// <summary>
    /// The measurements one message carries.
    /// </summary>
    public class MeasurementCollection
    {
        public MeasurementCollection(Measurement[] items)
        {
            this.Items = items;
        }

        public Measurement[] Items { get; }
    }
}
