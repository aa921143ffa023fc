/*
 * Holds the naming rules for measurement and configuration types, the check for simulation
 * measurements, and the creation of unique ids for measurements and processors.
 */
using System;
using System.Reflection;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base;

public static class MeasurementHelper
{
    private const string _configurationTypeSuffix = "Configuration";
    internal const string _measurementTypeSuffix = "Measurement";

    private static bool IsMeasurementType(Type type) =>
        type.ImplementsInterface(typeof(IMeasurement)) && type.Name.EndsWith(_measurementTypeSuffix);

    /// <summary>
    /// Strips the Measurement suffix, so a type named FooMeasurement gives the key Foo; null gives
    /// null, and a type that fails the interface or suffix test fails Checker.MustBe.
    /// </summary>
    public static string GetMeasurementKey(Type measurementType)
    {
        #nullable disable annotations
        if (measurementType == null) return null;
        Checker.MustBe(IsMeasurementType(measurementType));
        return measurementType.Name[..^_measurementTypeSuffix.Length];
    }

    /// <summary>
    /// A type named exactly Configuration does not count; only names with something before the
    /// suffix do.
    /// </summary>
    public static bool IsConfigurationType(Type type)
    {
        return type.Name != _configurationTypeSuffix &&
               type.Name.EndsWith(_configurationTypeSuffix);
    }

    public static bool IsSimulationMeasurement(Type measurementType)
    {
        Checker.MustBe(IsMeasurementType(measurementType));
        // Only an attribute declared on the type itself counts, not one inherited from a base
        // class.
        return measurementType.IsDefined(typeof(SimulationAttribute), inherit: false);
    }

    public static bool IsSimulationMeasurement(Configuration configuration)
        => IsSimulationMeasurement(configuration.GetType().DeclaringType.NotNull());

    public static string CreateUniqueMeasurementId()
        => CreateUniqueId("m");

    public static string CreateUniqueProcessorId()
        => CreateUniqueId("p");

    /// <summary>
    /// Returns the prefix, an underscore and a new GUID with dashes turned into underscores, e.g.
    /// "m_" followed by 36 characters.
    /// </summary>
    private static string CreateUniqueId(string prefix)
        => prefix + "_" + Guid.NewGuid().ToString().Replace('-', '_');
}
