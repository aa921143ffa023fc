/*
 * A processor head labelled by its channel count, such as "Sum: 4" for four channels; its name is
 * fixed and it reports no errors.
 */
using System.ComponentModel;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements;

public class SumHead : IProcessorHead {
    public SumHead(int numberOfChannels) {
        Name = $"Sum: {numberOfChannels}";
    }

    public string Name { get; }
    public bool HasErrors => false;
    public event PropertyChangedEventHandler? PropertyChanged;
}
