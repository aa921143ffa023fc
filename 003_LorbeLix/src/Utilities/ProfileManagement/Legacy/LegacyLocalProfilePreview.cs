/*
 * Preview of a workspace tied to a single tagger; it builds a plain LegacyProfile, whose folder
 * stays fixed at the preview's Path when saved.
 */
using System.IO.Abstractions;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Primitives;
namespace LorbeLix.Utilities.ProfileManagement.Legacy
{
	/// <summary>
	/// Represents a preview of a local Time Tagger Lab profile.
	/// </summary>
	public class LegacyLocalProfilePreview : LegacyProfilePreview, ILocalProfilePreview
	{
		/// <summary>
		/// The tagger associated with this profile.
		/// </summary>
		public ProfileTagger Tagger { get; }
		/// <summary>
		/// Initializes a new <see cref="LegacyLocalProfilePreview" />.
		/// </summary>
		public LegacyLocalProfilePreview(
			string path,
			string name,
			ProfileTagger tagger,
			SiDirectory siDirectory,
			ITelemetryService telemetry,
			IFileSystem fileSystem
		)	: base(path, name, siDirectory, telemetry, fileSystem) => this.Tagger = tagger;
		/// <summary>
		/// The arguments go in path, name order here, while LegacyNetworkProfile takes name before
		/// path.
		/// </summary>
		protected override LegacyProfile CreateInstance(IDeviceFlavor deviceFlavor) =>
			new LegacyProfile(this.Path, this.Name, deviceFlavor, this.SiDirectory, this.Telemetry, this.FileSystem);
	}
}
