/*
 * A workspace whose folder follows its Name: before saving, Path is switched to a sibling folder
 * named after Name and SiDirectory is pointed there, and both are switched back if the save
 * throws.
 */
using System;
using System.IO.Abstractions;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Primitives;
namespace LorbeLix.Utilities.ProfileManagement.Legacy
{
	/// <summary>
	/// Represents a network user account.
	/// </summary>
	public class LegacyNetworkProfile : LegacyProfile
	{
		public LegacyNetworkProfile(
			string								name,
			string								path,
			IDeviceFlavor						deviceFlavor,
			SiDirectory							siDirectory,
			ITelemetryService					telemetry,
			IFileSystem							fileSystem
		)	: base(path, name, deviceFlavor, siDirectory, telemetry, fileSystem) { }
		protected override void SaveCore()
		{
		// Update path from name
			string oldUserFolder = this.Path;
			// With Path .../Profiles/Old and Name New, the save writes to .../Profiles/New; Save
			// has already deleted the old folder at this point.
			this.Path = this.FileSystem.Path.Combine(this.FileSystem.Path.GetDirectoryName(this.Path), this.Name);
			this.SiDirectory.SetWorkspace(this.Path);
			try { base.SaveCore(); }
			catch(Exception)
			{ // Restore user folder
				// Restoring Path before rethrowing matters because Save's RestoreBackup copies the
				// backup into Path, so it returns to the original folder.
				this.Path = oldUserFolder;
				this.SiDirectory.SetWorkspace(this.Path);
				// Rethrow
				throw;
			}
		}
	}
}
