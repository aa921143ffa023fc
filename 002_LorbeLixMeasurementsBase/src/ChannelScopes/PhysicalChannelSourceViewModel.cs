/*
 * Represents a hardware instrument as a channel source, identified by its initials, model, serial
 * and address. Its name falls back to the serial unless an explicit name is set. When several
 * instruments are present, the initials prefix both the description and the composed channel
 * names, which keeps channels from different devices apart. When sorting, physical sources come
 * after other channel sources and are ordered among themselves by initials.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace LorbeLix.Measurements.Base.ChannelScopes;

[DebuggerDisplay($"[ {{{nameof(Description)}}} ]")]
public class PhysicalChannelSourceViewModel : ChannelSourceViewModel
{
    public PhysicalChannelSourceViewModel(string initials, string model, string serial, string address, bool isOneOfMany)
    {
        Initials = initials;
        Model = model;
        Serial = serial;
        Address = address;
        _isOneOfMany = isOneOfMany;
        _explicitName = string.Empty;
    }

    public string Initials { get; }
    public string Model { get; }
    public string Serial { get; }
    public string Address { get; }

    public bool IsOneOfMany => _isOneOfMany;
    /// <summary>
    /// An explicit name that is empty or only whitespace counts as unset, so clearing it brings the
    /// serial back.
    /// </summary>
    public string Name => string.IsNullOrWhiteSpace(ExplicitName) ? Serial : ExplicitName;

    public override string Description
    {
        get
        {
            var str = new StringBuilder();
            str.Append(_isOneOfMany ? $"Physical channel {Initials} ({Name})" : "Physical channel");
            return str.ToString();
        }
    }

    public string ExplicitName
    {
        get => _explicitName;
        // Also raises change notifications for Name and Description, because both are computed
        // from this value.
        set
        {
            NotifyPropertyChanged(ref _explicitName, value);
            NotifyPropertyChanged(nameof(Name));
            NotifyPropertyChanged(nameof(Description));
        }
    }

    readonly bool       _isOneOfMany;
    string              _explicitName;

    protected override string ComposeChannelName(string sourceChannelName, string displayName, string format)
    {
        // For example, initials "A" and source channel "1" become "A1" before the base formatting
        // runs, but only when several instruments are present.
        if(_isOneOfMany)
            sourceChannelName = Initials + sourceChannelName;
        return base.ComposeChannelName(sourceChannelName, displayName, format);
    }

    public override int CompareTo(object obj)
    {
        int result;
        switch(obj)
        {
            case PhysicalChannelSourceViewModel pcsvm:
                result = string.Compare(Initials, pcsvm.Initials, StringComparison.Ordinal);
                break;
            // Any channel source that is not physical sorts before this one.
            case ChannelSourceViewModel _:
                result = 1;
                break;
            default:
                throw new ArgumentException("Object is not a ChannelSourceViewModel");
        }
        return result;
    }
}
