/*
 * Network profile preview that carries a list of NetworkProfileTagger entries and exposes a Rename
 * operation.
 */
using System.Collections.Generic;

namespace LorbeLix.Utilities.ProfileManagement;

/// <summary>
/// Profile from the network, possibly identified by multiple taggers, renamable
/// until saved to disk.
/// </summary>
public interface INetworkProfilePreview : IProfilePreview
{
    /// <summary>
    /// Read-only list, so callers can inspect the taggers but cannot change them through this
    /// interface.
    /// </summary>
    IReadOnlyList<NetworkProfileTagger> Taggers { get; }

    void Rename(string newName);
}
