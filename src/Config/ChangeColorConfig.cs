/*
 * Settings for the ChangeColorTask section: an Enabled flag that defaults to false, an input topic
 * and a ForcedSaveState number.
 */
using Braroro.Mizar.TC.Libs.Abstractions.Config;
using System.ComponentModel.DataAnnotations;

namespace Braroro.Italia.TC.Omnia.GreenSplitManager.Config
{
    [ConfigSection("ChangeColorTask")]
    public class ChangeColorConfig : IChangeColorConfig
    {

        public bool Enabled { get; set; } = false;

        public string InputTopic { get; set; }

        public int ForcedSaveState { get; set; }
    }
}
