/*
 * Keeps the active measurements in an observable list that other code can subscribe to through
 * Connect. A subscription made in the constructor disposes each measurement as it leaves the list.
 * Add refuses a second measurement with the same configuration Id. The RemoveReferences methods
 * pass a removed channel or processor head on to every channel group of every measurement.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using DynamicData;
using Microsoft.Extensions.Logging;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base
{
   public class MeasurementPool : NotifierPropertyChanged, IDisposable
   {
      public SourceList<IMeasurement> List { get; }

      private readonly CompositeDisposable _cleanup = new();

      public IObservable<IChangeSet<IMeasurement>> Connect()
      {
         return List.Connect();
      }

      public int Count => List.Count;

      public MeasurementPool()
      {
         // The list and the removal subscription both go into _cleanup, so Dispose ends both
         // together.
         List = new SourceList<IMeasurement>().DisposeWith(_cleanup);

         List
            .Connect()
            .OnItemRemoved(m => (m as IDisposable)?.Dispose())
            .Subscribe()
            .DisposeWith(_cleanup);
      }

      public IMeasurement Get(string id)
      {
         // First throws when no measurement has this Id; the Configuration overload below returns
         // null instead.
         return List.Items.First(ch => ch.Configuration.Id == id);
      }

      public IMeasurement? Get(Configuration config)
      {
         return List.Items.FirstOrDefault(ch => ch.Configuration == config);
      }

      public void Add(IMeasurement item)
      {
         // Ids must be unique: a duplicate is logged and dropped, and the caller is not told.
         if (List.Items.All(m => m.Configuration.Id != item.Configuration.Id))
         {
            List.Add(item);
         }
         else
         {
            Context.Logger.LogError("Measurement with similar Id already exists!");
         }
      }

      public bool Remove(IMeasurement item)
      {
         return List.Remove(item);
      }

      public bool Contains(IMeasurement item)
      {
         return List.Items.Contains(item);
      }

      public void RemoveReferencesToChannel(IChannelSource channel)
      {
         // Goes through every measurement and each of its channel groups; the groups themselves
         // remove the references.
         foreach (IMeasurement measurement in List.Items)
         {
            foreach (MeasurementChannelList channelGroup in measurement.Configuration.ChannelGroups.Items)
            {
               channelGroup.RemoveReferencesToChannel(channel);
            }
         }
      }

      public void RemoveReferencesToHead(IProcessor processor, IProcessorHead head)
      {
         // Same walk as RemoveReferencesToChannel, for a head of the given processor.
         foreach (IMeasurement measurement in List.Items)
         {
            foreach (MeasurementChannelList channelGroup in measurement.Configuration.ChannelGroups.Items)
            {
               channelGroup.RemoveReferencesToHead(processor, head);
            }
         }
      }

      public void Dispose()
      {
         _cleanup.Dispose();
      }
   }
}
