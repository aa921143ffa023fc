/*
 * Reads naming rules from types: a measurement type implements IMeasurement and its name ends in
 * "Measurement", and a configuration type ends in "Configuration". It also checks for the
 * simulation attribute and makes random, prefixed ids.
 */
using LorbeLix.Foundation;
using System;

namespace LorbeLix.Measurements.Base
{
   public static class MeasurementHelper
   {
      private const string _configurationTypeSuffix = "Configuration";
      internal const string _measurementTypeSuffix = "Measurement";

      private static bool IsMeasurementType(Type type)
      {
         return type.ImplementsInterface(typeof(IMeasurement)) && type.Name.EndsWith(_measurementTypeSuffix);
      }

      /// <summary>
      /// Removes the suffix, so "FooMeasurement" gives the key "Foo"; a null type returns null.
      /// </summary>
      public static string GetMeasurementKey(Type measurementType)
      {
         if (measurementType == null) return null;
         Checker.MustBe(IsMeasurementType(measurementType));
         string name = measurementType.Name;
         int suffixLength = _measurementTypeSuffix.Length;
         return name[..^suffixLength];
      }

      public static bool IsConfigurationType(Type type)
      {
         // A type named just "Configuration" does not count.
         return (type.Name != _configurationTypeSuffix) && type.Name.EndsWith(_configurationTypeSuffix);
      }

      public static bool IsSimulationMeasurement(Type measurementType)
      {
         Checker.MustBe(IsMeasurementType(measurementType));
         // inherit: false means the attribute counts only when it sits on the type itself, not on
         // a base class.
         return measurementType.IsDefined(typeof(SimulationAttribute), inherit: false);
      }

      public static bool IsSimulationMeasurement(Configuration configuration)
      {
         return IsSimulationMeasurement(configuration.GetType().DeclaringType.NotNull("configuration.GetType().DeclaringType"));
      }

      public static string CreateUniqueMeasurementId()
      {
         return CreateUniqueId("m");
      }

      public static string CreateUniqueProcessorId()
      {
         return CreateUniqueId("p");
      }

      private static string CreateUniqueId(string prefix)
      {
         // Gives, for example, "m_" followed by the GUID text with each '-' replaced by '_'.
         return prefix + "_" + Guid.NewGuid().ToString().Replace('-', '_');
      }
   }
}
