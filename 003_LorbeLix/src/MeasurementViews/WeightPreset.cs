/*
 * Describes one fixed weight choice and the menu text shown for it.
 */
namespace LorbeLix.MeasurementViews;

public sealed record WeightPreset(string Name, string Header, double Weight);
