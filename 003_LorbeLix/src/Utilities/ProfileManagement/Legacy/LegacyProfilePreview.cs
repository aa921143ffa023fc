/*
 * Reads just enough of a stored workspace folder to list it without building a full profile. It
 * takes measurement names from the .mcfg files in Measurements, channel names and impedance from
 * Channels.cfg, and the newest write time found in the folder tree. LoadFullProfile points the
 * shared SiDirectory at this folder, then has a subclass create the matching profile type for Load
 * to fill. Erase removes the folder, and its parent too when that is left empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Primitives;
using System.Text.Json;
namespace LorbeLix.Utilities.ProfileManagement.Legacy
{
	/// <summary>
	/// Represents a preview of a Time Tagger Lab profile.
	/// </summary>
	public abstract class LegacyProfilePreview : IProfilePreview
	{
		protected readonly SiDirectory SiDirectory;
		protected readonly ITelemetryService Telemetry;
		protected readonly IFileSystem FileSystem;
		/// <summary>
		/// The file system path to the profile root folder.
		/// </summary>
		public string Path { get; protected set; }
		/// <summary>
		/// The profile name.
		/// </summary>
		public string Name { get; protected set; }
		/// <summary>
		/// A list of measurements in this profile.
		/// </summary>
		public IReadOnlyList<ProfileMeasurement> Measurements { get; }
		/// <summary>
		/// A list of the channel settings in this profile.
		/// </summary>
		public IList<ProfileChannel> Channels { get; }
		/// <summary>
		/// Gets a value indicating if the profile exists on disk.
		/// </summary>
		public bool Exists => FileSystem.Directory.Exists(Path);
		/// <summary>
		/// Gets the last time the profile was written to.
		/// </summary>
		public DateTime? LastModified { get; }
		/// <summary>
		/// Initializes a new <see cref="LegacyProfilePreview" />.
		/// </summary>
		protected LegacyProfilePreview(
			string path,
			string name,
			SiDirectory siDirectory,
			ITelemetryService telemetry,
			IFileSystem fileSystem
		)
		{
			this.SiDirectory	= siDirectory;
			this.Telemetry		= telemetry;
			this.FileSystem		= fileSystem;
			this.Path			= path;
			this.Name			= name;
			// All reads happen once here, so Measurements, Channels and LastModified are a
			// snapshot, while Exists checks the disk on every call.
			this.Measurements	= this.LoadMeasurements(this.FileSystem.Path.Combine(this.Path, "Measurements"));
			// A Channels.cfg that cannot be read or parsed makes the constructor throw
			// InvalidOperationException.
			this.Channels		= this.LoadChannels(this.FileSystem.Path.Combine(this.Path, "Channels.cfg"));
			this.LastModified	= GetLastModified(this.Path);
		}

		private List<ProfileMeasurement> LoadMeasurements(string measurementsPath)
		{	if(!FileSystem.Directory.Exists(measurementsPath)) return new List<ProfileMeasurement>();
			// The extension is dropped, so Histogram.mcfg is listed as Histogram.
			return FileSystem.Directory.EnumerateFiles(measurementsPath, "*.mcfg").Select(
				file => new ProfileMeasurement(FileSystem.Path.GetFileNameWithoutExtension(file))).ToList();
		}

		private List<ProfileChannel> LoadChannels(string channelsPath)
		{	try
			{	if(!FileSystem.File.Exists(channelsPath)) return new List<ProfileChannel>();
				var json = JsonSerializer.Deserialize<IEnumerable<ChannelPreview>>(FileSystem.File.ReadAllText(channelsPath));
				// A file holding the JSON literal null deserializes to null and yields an empty
				// list.
				return json?.Select(ch => new ProfileChannel(ch.DisplayName, ch.IsImpedanceHigh)).ToList() ?? new List<ProfileChannel>();
			}
			catch(Exception error) { throw new InvalidOperationException($"Failed to read channel settings from {channelsPath}.", error); }
		}

		/// <summary>
		/// Null when the folder is missing. An empty folder also gives null, because DefaultIfEmpty
		/// supplies a single null value to Max.
		/// </summary>
		private DateTime? GetLastModified(string path) => !FileSystem.Directory.Exists(path)
			? (DateTime?) null
			: FileSystem.Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
				.Select(f => (DateTime?) FileSystem.Directory.GetLastWriteTime(f))
				.DefaultIfEmpty().Max();

		/// <summary>
		/// Instantiates the full profile from this instance, which holds only the most important information.
		/// </summary>
		public virtual IProfile LoadFullProfile(IDeviceFlavor device)
		{
			// Must run before Load, which reads every settings file path from SiDirectory.
			this.SiDirectory.SetWorkspace(this.Path);
			return LegacyProfile.Load(CreateInstance(device), this.SiDirectory, this.Telemetry);
		}

		/// <summary>
		/// Instantiates a new profile. The profile is not populated yet.
		/// </summary>
		protected abstract LegacyProfile CreateInstance(IDeviceFlavor deviceFlavor);

		/// <summary>
		/// Deletes all files and folders of the profile on disk.
		/// </summary>
		public void Erase()
		{	var directory = FileSystem.DirectoryInfo.New(this.Path);
			if(!directory.Exists) return;
			// Only the immediate parent is considered afterwards, and only if nothing at all
			// remains in it; erasing the last workspace in a folder therefore removes that folder
			// as well.
			LegacyProfilesManager.ForceDeleteDirectory(directory, true);
			var parent = directory.Parent;
			if(parent?.Exists == true && !parent.EnumerateFileSystemInfos().Any())
				LegacyProfilesManager.ForceDeleteDirectory(parent, false);
		}
	}
}
