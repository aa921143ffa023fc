using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows;

namespace LorbeLix.Primitives;

/// <summary>
/// Interactions for opening the documentation, answered by whichever interface handler is
/// registered.
/// </summary>
public static class DocumentationInteractions
{
   /// <summary>
   /// Carries no input or result and only asks the interface to open the local documentation.
   /// </summary>
   public static readonly Interaction<Unit, Unit> OpenOfflineDocumentation = new();

   public static readonly Interaction<(string measurementApiName, string ownerClass), Unit> NavigateToMeasurement = new();

   /// <summary>
   /// Tries to navigate to the (Python) API documentation page for the specified measurement method.
   /// </summary>
   /// <param name="measurementApiName">API name of the measurement method that shall be highlighted in the documentation page.</param>
   /// <param name="ownerClass">Name of the "abstract" class that contains descriptions of the <paramref name="measurementApiName"/>.</param>
   public static void TryNavigateToMeasurement(string measurementApiName, string ownerClass) =>
      NavigateToMeasurement.Handle((measurementApiName, ownerClass)).SubscribeOn(RxApp.MainThreadScheduler).Subscribe();
}
