/*
 * Creates measurements and processors by reflection in two steps: a parameterless constructor
 * call, then a non-public instance Initialize method that receives the configuration. When only a
 * type is given, a default configuration is built from its first nested type whose name ends in
 * "Configuration". When only a configuration is given, the type to create is the class that
 * declares the configuration's type. A shared counter tracks how many constructor calls made here
 * are running on any thread.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using LorbeLix.Foundation;

namespace LorbeLix.Measurements.Base;

public static class MeasurementFactory
{
    private const string _initializeMethodName = "Initialize";
    private const BindingFlags _initializeMethodFlags = BindingFlags.Instance | BindingFlags.NonPublic;
    
    private static int _constructionInProgressCount;
    /// <summary>
    /// Or with zero is an atomic read that leaves the counter unchanged; the count covers only the
    /// constructor call, not Initialize.
    /// </summary>
    public static int ConstructionInProgressCount => Interlocked.Or(ref _constructionInProgressCount, 0);

    public static T CreateMeasurementOrProcessor<T>(ConfigurationBase configuration)
        where T : IMeasurementOrProcessor
    {
        // Relies on the configuration type being nested inside the measurement or processor class
        // it configures.
        var type = configuration.GetType().DeclaringType.NotNull();
        var measurementOrProcessor = (T)CreateInstance(type);
        GetInitializeMethod(type).Invoke(measurementOrProcessor, new object[] { configuration });
        return measurementOrProcessor;
    }

    public static T Create<T>() where T : IMeasurementOrProcessor
    {
        return (T)CreateMeasurementOrProcessor(typeof(T));
    }

    /// <summary>
    /// The cast to T happens after creation, so a type that does not implement T fails only after
    /// its constructor and Initialize have run.
    /// </summary>
    public static T Create<T>(Type type) where T : IMeasurementOrProcessor
    {
        return (T)CreateMeasurementOrProcessor(type);
    }

    public static T CreateProcessor<T>(Type type, ProcessorConfiguration configuration) where T : IMeasurementOrProcessor
    {
        return (T)CreateMeasurementOrProcessor(type, configuration);
    }

    private static IMeasurementOrProcessor CreateMeasurementOrProcessor(Type type)
    {
        var configuration = Activator.CreateInstance(type
                .GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(t => t.Name.EndsWith("Configuration"))
                .NotNull()).NotNull();
        return CreateMeasurementOrProcessor(type, configuration);
    }

    private static IMeasurementOrProcessor CreateMeasurementOrProcessor(Type type, object configuration)
    {
        var measurementOrProcessor = (IMeasurementOrProcessor)CreateInstance(type);
        GetInitializeMethod(type).Invoke(measurementOrProcessor, new object[] { configuration });
        return measurementOrProcessor;
    }

    private static object CreateInstance(Type type)
    {
        Interlocked.Increment(ref _constructionInProgressCount);
        try
        {
            return Activator.CreateInstance(type).NotNull();
        }
        finally
        { 
            Interlocked.Decrement(ref _constructionInProgressCount);
        }
    }

    /// <summary>
    /// Walks from the given type up through its base types and returns the first Initialize found,
    /// so a derived class's own method wins and a private one declared in a base class is still
    /// reached; if no type has one, an exception from Checker is thrown.
    /// </summary>
    private static MethodInfo GetInitializeMethod(Type measurementOrProcessorType)
    {
        for (var type = measurementOrProcessorType; type != null; type = type.BaseType)
        {
            var method = type.GetMethod(_initializeMethodName, _initializeMethodFlags);
            if (method != null)
                return method;
        }
        throw Checker.NewWrongPlaceException();
    }
}
