/*
 * Describes a channel as a channel source and graph vertex that reports whether it is in use and
 * refers back to its source view model.
 */
using LorbeLix.Graphs;
using System.ComponentModel;
using System;
using LorbeLix.Measurements.Base.ChannelScopes;

namespace LorbeLix.Measurements.Base;

// ReSharper disable once PossibleInterfaceMemberAmbiguity
public interface IChannel: IChannelSource, IVertex, INotifyPropertyChanged, IFormattable {
    bool IsChannelInUse { get; }
    ChannelSourceViewModel SourceViewModel { get; }
}
