/*
 * Creates measurements and processors by reflection: it builds an instance with its parameterless
 * constructor, then calls a non-public instance method named Initialize with a configuration. The
 * configuration is either given, or made from the first nested type of the target whose name ends
 * in "Configuration". Every construction raises a shared counter while it runs, so other code can
 * tell that a constructor is running. Initialize is always called after construction, never
 * before.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base
{
   public static class MeasurementFactory
   {
      private const string _initializeMethodName = "Initialize";
      private const System.Reflection.BindingFlags _initializeMethodFlags = BindingFlags.Instance | BindingFlags.NonPublic;

      /// <summary> Don't kill the app on construction exception, because we don't own the thread! </summary>
      private static int _constructionInProgressCount;
      /// <summary>
      /// Counts constructions that are running at this moment on all threads, so it can be above
      /// one.
      /// </summary>
      public static int ConstructionInProgressCount
      {
         get
         {
            // Simply take the latest value by using Or with 0, because the value can change after this return!
            return Interlocked.Or(ref _constructionInProgressCount, 0);
         }
      }

      /// <summary>
      /// The target type is the type that declares the configuration's class, so the configuration
      /// class must be nested inside the measurement or processor class.
      /// </summary>
      public static T CreateMeasurementOrProcessor<T>(ConfigurationBase configuration)
         where T : IMeasurementOrProcessor
      {
         Type type = configuration.GetType().DeclaringType.NotNull("configuration.GetType().DeclaringType");

         T mop = (T)CreateInstance(type);

         // Reflection wraps any exception thrown inside Initialize in a TargetInvocationException.
         GetInitializeMethod(type).Invoke(mop, new object[] { configuration });
         return mop;
      }

      public static T Create<T>()
         where T : IMeasurementOrProcessor
      {
         return (T)CreateMeasurementOrProcessor(typeof(T));
      }

      public static T Create<T>(Type type)
         where T : IMeasurementOrProcessor
      {
         return (T)CreateMeasurementOrProcessor(type);
      }

      public static T CreateProcessor<T>(Type type, ProcessorConfiguration configuration)
         where T : IMeasurementOrProcessor
      {
         return (T)CreateMeasurementOrProcessor(type, configuration);
      }

      /// <summary>
      /// Needs a nested "...Configuration" type with a parameterless constructor; if several names
      /// match, the first one that reflection returns is used.
      /// </summary>
      private static IMeasurementOrProcessor CreateMeasurementOrProcessor(Type type)
      {
         Type configurationType = type
            .GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(t => t.Name.EndsWith("Configuration"))
            .NotNull("type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(t => t.Name.EndsWith(\"Configuration\"))");

         object configuration = Activator.CreateInstance(configurationType)
            .NotNull("Activator.CreateInstance(configurationType)");

         return CreateMeasurementOrProcessor(type, configuration);
      }

      private static IMeasurementOrProcessor CreateMeasurementOrProcessor(Type type, object configuration)
      {
         IMeasurementOrProcessor MeasurementOrProcessor = (IMeasurementOrProcessor)CreateInstance(type);
         GetInitializeMethod(type).Invoke(MeasurementOrProcessor, new object[] { configuration });
         return MeasurementOrProcessor;
      }

      private static object CreateInstance(Type type)
      {
         // The count is raised before the constructor runs, and the finally block lowers it again
         // even if the constructor throws.
         Interlocked.Increment(ref _constructionInProgressCount);
         try
         {
            return Activator.CreateInstance(type).NotNull("Activator.CreateInstance(type)");
         }
         finally
         {
            Interlocked.Decrement(ref _constructionInProgressCount);
         }
      }

      /// <summary>
      /// Walks from the given type up through its base types and returns the first Initialize it
      /// finds. A derived type's method therefore wins, and private methods of base classes are
      /// still found. If no type in the chain has one, Checker.NewWrongPlaceException is thrown.
      /// </summary>
      private static MethodInfo GetInitializeMethod(Type measurementOrProcessorType)
      {
         for (Type? type = measurementOrProcessorType; type is not null; type = type.BaseType)
         {
            MethodInfo? initializeMethod = type.GetMethod(_initializeMethodName, _initializeMethodFlags);
            if (initializeMethod is not null)
            {
               return initializeMethod;
            }
         }
         throw Checker.NewWrongPlaceException();
      }
   }
}
