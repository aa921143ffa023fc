/*
 * Declares a record that carries only a measurement name.
 */
using LorbeLix.Instruments.Flavors;

namespace LorbeLix.Utilities.ProfileManagement;

public record ProfileMeasurement(string Name);
