/*
 * Entry in a network profile's tag-sources JSON list: serial, name, model.
 */
namespace LorbeLix.Utilities.ProfileManagement.Legacy.DataObjects;

record TagSourceDto(string SerialNumber, string Name, string Model)
{
}
