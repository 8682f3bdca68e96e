/*
 * One feedback's share of a window: the seconds inside it, the fraction of its Period those
 * seconds make up, and its StartGreen flag.
 */
namespace Braroro.Italia.TC.Omnia.GreenSplitManager.DataModel
{
    public class DataToCollect
    {
        public double Weight { get; set; }

        public double Seconds { get; set; }

        public bool StartGreen { get; set; }

        public override string ToString()
        {
            return $"{nameof(Weight)}:{Weight:N} " +
   $"{nameof(Seconds)}:{Seconds:N} " +
   $"{nameof(StartGreen)}:{StartGreen}";
        }
    }
}
