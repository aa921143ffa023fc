/*
 * Preview of a workspace shared over the network. Rename moves its folder to a sibling named after
 * the new name, and CreateInstance builds a LegacyNetworkProfile whose saves follow its Name.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Primitives;
namespace LorbeLix.Utilities.ProfileManagement.Legacy
{
	/// <summary>
	/// Represents a preview of a network Time Tagger Lab profile.
	/// </summary>
	public class LegacyNetworkProfilePreview : LegacyProfilePreview, INetworkProfilePreview
	{
		/// <summary>
		/// The taggers associated with the profile.
		/// </summary>
		public IReadOnlyList<NetworkProfileTagger> Taggers { get; }

		/// <summary>
		/// Initializes a new <see cref="LegacyNetworkProfilePreview" />.
		/// </summary>
		public LegacyNetworkProfilePreview(
			string path,
			string name,
			IReadOnlyList<NetworkProfileTagger> taggers,
			SiDirectory siDirectory,
			ITelemetryService telemetry,
			IFileSystem fileSystem
		)	: base(path, name, siDirectory, telemetry, fileSystem) => this.Taggers = taggers;
		/// <inheritdoc />
		/// <exception cref="ArgumentException">
		/// A profile with this name already exists.
		/// </exception>
		public void Rename(string newName)
		{	if(this.Name.Equals(newName, StringComparison.Ordinal)) return;
			// A case-only rename, such as Lab to LAB, skips the exists check, since on a
			// case-insensitive file system the target folder found is this folder itself.
			bool caseChangeOnly = this.Name.Equals(newName, StringComparison.OrdinalIgnoreCase);
			var directory = FileSystem.Path.Combine(FileSystem.Path.GetDirectoryName(this.Path), newName);
			if(FileSystem.Directory.Exists(directory) && !caseChangeOnly)
				throw new ArgumentException("A profile with this name already exists.");
			// Path and Name change only after the move succeeds, so a failed move leaves the
			// preview as it was.
			FileSystem.Directory.Move(this.Path, directory);
			this.Path = directory;
			this.Name = newName;
		}
		/// <summary>
		/// Name comes before path here, matching LegacyNetworkProfile's own parameter order.
		/// </summary>
		protected override LegacyProfile CreateInstance(IDeviceFlavor deviceFlavor) =>
			new LegacyNetworkProfile(this.Name, this.Path, deviceFlavor, this.SiDirectory, this.Telemetry, this.FileSystem);
	}
}
