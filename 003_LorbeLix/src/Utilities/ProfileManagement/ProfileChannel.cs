/*
 * A profile's channel entry: its display name and whether it is high impedance.
 */
using System.Text.Json.Serialization;
using DynamicData;
using DynamicData.Alias;
using ReactiveUI;
using LorbeLix.Instruments;

namespace LorbeLix.Utilities.ProfileManagement;

public record ProfileChannel(string DisplayName, bool IsHighImpedance);
