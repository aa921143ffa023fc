/*
 * Three empty marker attributes; only their presence on a member carries meaning.
 */
namespace LorbeLix.Measurements.Base;

public class PresentationParameterAttribute : Attribute
{
}

public class ReadOnlyWhileMeasurementRunningAttribute : Attribute
{
}

public class SimulationAttribute : Attribute
{
}
