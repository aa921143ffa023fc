/*
 * A fixed processor head whose name and stamp both come from the channel count, so 4 gives "Sum:
 * 4" and stamp 4. It reports no errors and raises no property changes here.
 */
namespace LorbeLix.Measurements;

using Base;
using Foundation;
using Primitives;
using System.ComponentModel;
using System.Text.Json.Serialization;

public class SumHead : IProcessorHead
{
    private readonly int _numberOfChannels;

    public SumHead(int numberOfChannels)
    {
        _numberOfChannels = numberOfChannels;
        Name = $"Sum: {_numberOfChannels}";
    }

    public long Stamp => _numberOfChannels;

    public string Name { get; }

    public bool HasErrors => false;

    public event PropertyChangedEventHandler? PropertyChanged;
}
