/*
 * Stored entry from a network profile's tag sources file, with an optional Model.
 */
namespace LorbeLix.Utilities.ProfileManagement.Legacy.DataObjects;

internal record TagSourceDto(string SerialNumber, string Name, string? Model);
