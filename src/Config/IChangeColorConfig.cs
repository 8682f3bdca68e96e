/*
 * Read-write contract for the change-color settings that ChangeColorConfig implements.
 */
namespace Braroro.Italia.TC.Omnia.GreenSplitManager.Config
{
    public interface IChangeColorConfig
    {
        bool Enabled { get; set; }
        string InputTopic { get; set; }
        int ForcedSaveState { get; set; }
    }
}
