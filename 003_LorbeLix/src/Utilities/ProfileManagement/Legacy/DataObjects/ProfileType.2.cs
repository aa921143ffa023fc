/*
 * Distinguishes local profiles from network profiles; Local is the zero default value.
 */
using LorbeLix.Device;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Measurements.Base;
using LorbeLix.Utilities.Trace;
using System.Diagnostics.CodeAnalysis;

namespace LorbeLix.Utilities.ProfileManagement.Legacy.DataObjects;

public enum ProfileType { Local, Network }
