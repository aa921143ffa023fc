/*
 * Ethernet link settings: an interface name and a tagger IP address held as text.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace LorbeLix.Utilities.ProfileManagement;

public record EthernetLinkConfiguration(string Interface, string CustomTaggerIpAddress);
