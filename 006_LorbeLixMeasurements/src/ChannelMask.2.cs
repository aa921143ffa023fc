/*
 * Holds a bit mask that selects measurement channels, plus a display name, and serves as a
 * processor head. Name returns the explicit name when one is set, else the implicit one. Each
 * setter raises change notices for its own property and for the derived Name or HasErrors value,
 * so bound views refresh both.
 */
namespace LorbeLix.Measurements;

using Base;
using DynamicData;
using Foundation;
using Primitives;
using System.Text.Json.Serialization;

public class ChannelMask : NotifierPropertyChanged, IProcessorHead
{
    private string _implicitName = "";
    private string _explicitName = "";
    private uint _mask;

    [JsonIgnore]
    public long Stamp { get; set; } = Stamper.GetStamp();

    [JsonIgnore]
    public string Name => string.IsNullOrEmpty(_explicitName) ? _implicitName : _explicitName;

    [JsonIgnore]
    public string ImplicitName
    {
        get => _implicitName;
        set => NotifyPropertiesChanged(ref _implicitName, value, nameof(Name), nameof(ImplicitName));
    }

    public string ExplicitName
    {
        get => _explicitName;
        set => NotifyPropertiesChanged(ref _explicitName, value, nameof(Name), nameof(ExplicitName));
    }

    [JsonIgnore]
    public bool HasErrors => Mask == 0;

    public uint Mask
    {
        get => _mask;
        set
        {
            NotifyPropertiesChanged(ref _mask, value, nameof(HasErrors), nameof(Mask));
        }
    }

    /// <summary>
    /// Bit i of Mask selects channels[i]. For example, Mask 0b101 over three channels joins the
    /// abbreviations of channels 0 and 2 with ", ". Channels whose abbreviation is null are
    /// dropped.
    /// </summary>
    public string GetImplicitMaskName(IReadOnlyList<MeasurementChannel> channels)
    {
        return string.Join(", ", channels
            .Select((ch, index) => (ch, index))
            .Where((pair) => (Mask & (1 << pair.index)) != 0)
            .Select((pair) => pair.ch.GetAbbreviatedChannelName())
            .Where((name) => name is not null));
    }
}
