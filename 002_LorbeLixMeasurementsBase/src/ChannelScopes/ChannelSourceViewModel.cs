/*
 * Base view model for a measurement data source, with abstract description and ordering and a
 * shared way to compose channel names.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base.ChannelScopes;

/// <summary>
/// A view model for a single source of measurement data.
/// </summary>
[SuppressMessage("ReSharper", "UnassignedGetOnlyAutoProperty")]
[DebuggerDisplay("[ {Description} ]")]
public abstract class ChannelSourceViewModel : NotifierPropertyChanged, IComparable
{
    /// <summary>
    /// Returns a description composed from all properties of the <see cref="ChannelSourceViewModel"/>
    ///  that can identify the source device (such as serial number or a short name), quantified with
    /// parentheses.
    /// </summary>
    public abstract string Description { get; }

    /// <summary>
    /// <see cref="IComparable.CompareTo"/>
    /// </summary>
    public abstract int CompareTo(object? obj);

    /// <summary>
    /// Returns the composed name of the channel. There may be two forms of it:
    /// 1. Do we also want to add the source description (<see cref="Description"/>)?
    ///    (default: false)
    /// 2. Do we want to display the custom display name for the channel if present?
    /// </summary>
    public virtual string ComposeChannelName(
        int sourceChannelNumber,
        string? displayName,
        string? format = null)
    {
        // The number's text is passed to the string overload, so overriding that overload changes
        // both forms.
        return ComposeChannelName(sourceChannelNumber.ToString(), displayName, format);
    }
    
    /// <inheritdoc cref="ComposeChannelName(int,string?,string?)"/>
    protected virtual string ComposeChannelName(
        string sourceChannelName,
        string? displayName,
        string? format)
    {
        // Format is case-insensitive: null, F or f includes the display name, S or s omits it, and
        // anything else throws ArgumentException.
        var withUserFileName = format?.ToUpper() switch
        {
            null or "F" => true,
            "S" => false,
            _ => throw new ArgumentException("Unknown format: " + format)
        };
            
        var channelName = new StringBuilder();
        channelName.Append(sourceChannelName);
        // For example, channel 3 with display name Laser gives "3 <Laser>" in the full format and
        // "3" in the short one; a blank or whitespace-only name is never appended.
        if (withUserFileName && !string.IsNullOrWhiteSpace(displayName))
        {
            // Empty characters are removed by name validation.
            channelName.Append($" <{displayName}>");
        }

        return channelName.ToString();
    }
}
