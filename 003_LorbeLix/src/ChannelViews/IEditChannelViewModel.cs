/*
 * Disposable view model contract that exposes the channel being edited, which can be null.
 */
using System;
using LorbeLix.Measurements.Base;

namespace LorbeLix.ChannelViews;

// ReSharper disable once InconsistentNaming
public interface IEditChannelViewModel : IDisposable
{
    IChannelSource? Channel { get; set; }
}
