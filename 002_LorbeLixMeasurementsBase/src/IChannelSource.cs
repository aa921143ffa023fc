/*
 * Defines a channel source as a graph vertex with an editable display name, a type, channel
 * numbers and a test flag. Starting and stopping a source are both keyed by a measurement id.
 */
using LorbeLix.Graphs;
using System.ComponentModel;
using System;

namespace LorbeLix.Measurements.Base;

// ReSharper disable once PossibleInterfaceMemberAmbiguity
public interface IChannelSource: IVertex, INotifyPropertyChanged, IFormattable {
    string DisplayName { get; set; }
    ChannelType ChannelType { get; }
    int ChannelNumber { get; }
    int SourceChannelNumber { get; }
    bool IsTestChannel           { get; set; }
    bool IsMultiHeaded           { get; }
    void StartChannel(string measurementId);
    void StopChannel(string measurementId);
}
