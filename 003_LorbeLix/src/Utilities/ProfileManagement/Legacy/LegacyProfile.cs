/*
 * Holds one stored workspace's live state and moves it between memory and the workspace folder.
 * Save makes sure the folder exists and copies it to a backup under the temp directory. It then
 * deletes the folder and calls SaveCore to rewrite measurements, processors, physical channels,
 * sources, clock and server settings, layout and LED state. If SaveCore throws, RestoreBackup
 * copies the backup back before the error reaches Save's outer handler. Load fills a freshly built
 * profile from the files SiDirectory points at, and for remote flavors asks the user before server
 * channel settings are overwritten.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Microsoft.Extensions.Logging;
using LorbeLix.Device;
using LorbeLix.Foundation;
using LorbeLix.Foundation.Telemetry;
using LorbeLix.Instruments;
using LorbeLix.Instruments.Flavors;
using LorbeLix.Measurements.Base;
using LorbeLix.Measurements.Base.ChannelScopes;
using LorbeLix.Measurements.Base.Channels;
using LorbeLix.Primitives;
using LorbeLix.Primitives.Interactions;
using LorbeLix.Utilities.ProfileManagement.Legacy.DataObjects;
namespace LorbeLix.Utilities.ProfileManagement.Legacy
{
	/// <summary>
	/// Represents a Time Tagger Lab profile.
	/// </summary>
	public class LegacyProfile : IProfile
	{
		/// <summary>
		/// Source of every settings file path used by SaveCore and Load; the same instance is also
		/// handed to the channel pool and measurement storage built in the constructor.
		/// </summary>
		protected readonly SiDirectory SiDirectory;
		protected readonly IFileSystem FileSystem;
		/// <summary>
		/// The file system path to the profile root folder.
		/// </summary>
		public string Path { get; protected set; }
		/// <summary>
		/// The profile name.
		/// </summary>
		public string Name { get; set; }
		/// <summary>
		/// Gets the Time Tagger used by this profile.
		/// </summary>
		public IMetaTimeTagger Tagger { get; }
		/// <summary>
		/// Gets the profile's measurement storage unit.
		/// </summary>
		public MeasurementStorage MeasurementStorage { get; }
		/// <summary>
		/// Gets or sets the Software Clock configuration storage of this user profile.
		/// </summary>
		public SoftwareClockStorage SoftwareClockConfig { get; set; }
		/// <summary>
		/// Gets or sets the Server Mode configuration storage of this user profile.
		/// </summary>
		public ServerConfigurationStorage ServerConfiguration { get; set; }
		/// <summary>
		/// Gets the channel pool contained in the profile's measurement storage unit.
		/// </summary>
		public ChannelPool ChannelPool => MeasurementStorage.ChannelPool;
		/// <summary>
		/// Gets the measurement pool contained in the profile's measurement storage unit.
		/// </summary>
		public MeasurementPool MeasurementPool => MeasurementStorage.MeasurementPool;
		/// <summary>
		/// Builds an empty profile: clock and server settings start at their defaults, and channel
		/// and source settings stay unset until the static Load fills them.
		/// </summary>
		public LegacyProfile(
			string								path,
			string								name,
			IDeviceFlavor						deviceFlavor,
			SiDirectory							siDirectory,
			ITelemetryService					telemetry,
			IFileSystem							fileSystem
		)
		{
			SiDirectory = siDirectory;
			FileSystem	= fileSystem;
			Path		= path;
			Name		= name;
			Tagger		= InstrumentsContext.MetaTimeTagger;
			// Must run before SourcesPool.Create, which reads Tagger.Device; the check stops
			// construction when selection left no device.
			Tagger.SelectDevice(deviceFlavor);
			Checker.MustBe(Tagger.Device is not null);
			SourcesPool sourcesPool = SourcesPool.Create(Tagger.Device);
			ChannelPool channelPool = new ChannelPool(Tagger, sourcesPool, siDirectory);
			MeasurementPool pool	= new MeasurementPool();
			MeasurementStorage		= new MeasurementStorage(siDirectory, channelPool, pool, telemetry);
			SoftwareClockConfig		= SoftwareClockStorage		.Default;
			ServerConfiguration		= ServerConfigurationStorage.Default;
		}
		/// <summary>
		/// Saves the current workspace to the given profile, overwriting its user folder contents.
		/// </summary>
		public bool Save()
		{
		// Create workspace folder if it doesn't exist
			if(!FileSystem.Directory.Exists(Path))
			{ try										{ FileSystem.Directory.CreateDirectory(Path); }
				catch(Exception error)
				{ Context.Logger.LogError(error, "Cannot create the workspace folder {UserFolder}", Path);
					var message = $"Cannot create the workspace folder {Path} due to {error.GetType()}: {error.Message}.";
					// A FileNotFoundException while creating a folder gets an extra hint about
					// security settings such as ransomware protection.
					if(error is FileNotFoundException) message += Environment.NewLine +
						"Please make sure that your security settings (e.g. Ransomware protection) are correct.";
					MessagingInteractions.ShowASubtleNotification(
						message + Environment.NewLine + Environment.NewLine + error.Message, NotificationSeverity.Error
					);
					// Nothing has been backed up or written yet, so the save stops here.
					return false;
				}
			}
		// Save a backup
			string backupName		= this.GetBackupName();
			// With the workspace at C:/Users/Workspaces/Lab1, the backup goes to <temp>/Time
			// Tagger Lab/Profile backups/Workspaces Lab1.
			string backupDirectory	= FileSystem.Path.Combine(FileSystem.Path.GetTempPath(), "Time Tagger Lab", "Profile backups",
				backupName
			);
			try
			{
				// A backup left over from an earlier run is removed first, so the copy starts from
				// an empty target.
				if(FileSystem.Directory.Exists(backupDirectory))
					LegacyProfilesManager.ForceDeleteDirectory(FileSystem, backupDirectory, true);
				if(FileSystem.Directory.Exists(Path))
					LegacyProfilesManager.CopyDirectory(FileSystem, Path, backupDirectory, false);
			// Save workspace items back into the files
				try
				{		if(FileSystem.Directory.Exists(Path)) LegacyProfilesManager.ForceDeleteDirectory(FileSystem, Path, true);
					// The folder was emptied just before, so anything SaveCore does not rewrite is
					// gone afterwards. On any exception the backup is copied back and the same
					// exception is rethrown to the outer catch, which reports it and returns
					// false.
					this.SaveCore();
				}
				catch(Exception)
				{ this.RestoreBackup(backupDirectory);
				// Rethrow
					throw;
				}
			// Inform
				Context.Logger.LogInformation("Workspace saved");
				MessagingInteractions.ShowASubtleNotification("Workspace saved", NotificationSeverity.Information);
			// Try to delete the backup
				this.DeleteBackup(backupDirectory);
			}
			catch(Exception error)
			{	// Inform
				// Reached for failures in the backup step, in SaveCore or in the rethrow after a
				// restore; interpolating the exception shows its full ToString text, stack trace
				// included.
				Context.Logger.LogError(error, "Could not save workspace");
				MessagingInteractions.ShowASubtleNotification($"Could not save workspace.\n{error}", NotificationSeverity.Error);
				return false;
			}
		// Clear the flag indicating that reloaded measurement configurations were upgraded.
			MeasurementStorage.HasBreakingChanges = false;
			// A failed backup deletion is only logged inside DeleteBackup and still ends here with
			// true.
			return true;
		}
		/// <summary>
		/// Returns at once when no backup exists. A failure to clear the partly written folder is
		/// only a warning, and the copy then runs with true as its last argument. If that copy
		/// fails, the method returns before DeleteBackup, so the backup stays on disk.
		/// </summary>
		private void RestoreBackup(string backupDirectory)
		{	// Remove target if it exists
			if(!FileSystem.Directory.Exists(backupDirectory)) return;
			try
			{		  if(FileSystem.Directory.Exists(Path)) LegacyProfilesManager.ForceDeleteDirectory(FileSystem, Path, true);
			} catch(Exception error)
			{	Context.Logger.LogWarning(error,
					"Cannot clean up the workspace folder {UserFolder} before restoring the backup", Path
				);
			}
		// Restore the backup
			try		{ LegacyProfilesManager.CopyDirectory(FileSystem, backupDirectory, Path, true); }
			catch(Exception error)
			{	Context.Logger.LogError(error,
					"Cannot restore the workspace folder {UserFolder} from the backup {UserBackupFolder}",
					Path, backupDirectory
				);
				return;
			}
			this.DeleteBackup(backupDirectory);
		}
		/// <summary>
		/// Errors are logged as warnings and swallowed, so a leftover backup never turns a finished
		/// save or restore into a failure.
		/// </summary>
		private void DeleteBackup(string backupDirectory)
		{	// Delete the backup
			try
			{ if(FileSystem.Directory.Exists(backupDirectory))
					LegacyProfilesManager.ForceDeleteDirectory(FileSystem, backupDirectory, true);
			}
			catch(Exception error)
			{	Context.Logger.LogWarning(error, "Cannot delete the backup {UserBackupFolder}", backupDirectory);
				// Continuing anyway
			}
		}
		/// <summary>
		/// Each saved file name is collected in upper case so the cleanup calls keep exactly the
		/// files just written and delete the rest, treating names that differ only in case as the
		/// same file.
		/// </summary>
		protected virtual void SaveCore()
		{
		// Save measurements to the user folder.
			HashSet<string>	takenFileNames = new HashSet<string>();
			foreach (IMeasurement measurement in this.MeasurementStorage.MeasurementPool.List.Items)
			{ string filename = this.MeasurementStorage.SaveMeasurement(measurement.Configuration);
				takenFileNames.Add(filename.ToUpperInvariant());
			}
		// Delete measurements from the user folder that are not in the workspace anymore
			this.MeasurementStorage.DeleteAllMeasurementConfigurationsBut(takenFileNames);
		// Save connected channels to the workspace folder
			HashSet<string> takenProcessorFileNames = new();
			// The array fixes the processor sequence before indices are assigned.
			IEnumerable<IProcessor> processors = this.ChannelPool.AvailableChannels.List.Items.OfType<IProcessor>().ToArray();
			// Index yields zero-based positions, so the third processor in the list is stored with
			// Index 2, and saved order follows the list order.
			foreach((int index, IProcessor channel) in processors.Index())
			{ channel.Configuration.Index = index;
				var filename = this.MeasurementStorage.SaveProcessor(channel.Configuration);
				takenProcessorFileNames.Add(filename.ToUpperInvariant());
			}
		// Delete channels from the workspace folder that are not in the list anymore
			this.MeasurementStorage.DeleteAllProcessorConfigurationsBut(takenProcessorFileNames);
		// Save connected physical channels to the workspace folder
			this.ChannelPool.SerializeChannelPool();
		// Save all sources connected to physical channels
			IEnumerable<TagSourceDto> physicalChannels = this.ChannelPool.SourcesPool.Sources.Values.Select(
				s => new TagSourceDto(s.Serial, s.ExplicitName, s.Model)
			);
			// Stores each source's serial, explicit name and model; Load matches these entries
			// back by serial to restore the names.
			Serializer.Serialize(FileSystem, SiDirectory.TagSourcesFilePath, physicalChannels);
		// Save Software Clock settings
			WorkspaceHelperService.Serialize(SiDirectory.SoftwareClockFilePath,			SoftwareClockConfig);
			WorkspaceHelperService.Serialize(SiDirectory.ServerConfigurationFilePath,	ServerConfiguration);
		// Save standard widget settings
			DockingHelperService.Instance.SaveLayout();
		// Save LED settings
			LedConfigurationDto ledConfiguration = new LedConfigurationDto(Tagger.AreLedsEnabled);
			// Load reads this file back and treats LEDs as enabled when it is missing or
			// unreadable.
			Serializer.Serialize(FileSystem, SiDirectory.LedConfigurationFilePath, ledConfiguration);
		}
		/// <summary>
		/// Loads this profile and all it settings.
		/// </summary>
		public static LegacyProfile Load(LegacyProfile loadInto, SiDirectory siDirectory, ITelemetryService telemetry)
		{
			// Each setting falls back to its default when its file cannot be read, so a workspace
			// without these files still loads.
			loadInto.SoftwareClockConfig		= WorkspaceHelperService.Deserialize(siDirectory.SoftwareClockFilePath,		out SoftwareClockStorage		sofwareClockConfig)		? sofwareClockConfig	: SoftwareClockStorage.Default;
			loadInto.ServerConfiguration		= WorkspaceHelperService.Deserialize(siDirectory.ServerConfigurationFilePath,	out ServerConfigurationStorage	serverModeConfig)		? serverModeConfig		: ServerConfigurationStorage.Default;
			// Names are applied only to sources the pool already holds under the same serial; any
			// other serial reaches Checker.ShouldNotBeHere.
			if(Serializer.TryDeserialize(loadInto.FileSystem, siDirectory.TagSourcesFilePath, out IEnumerable<TagSourceDto> tagSources))
				foreach(TagSourceDto tagSource in tagSources)
					if(loadInto.ChannelPool.SourcesPool.Sources.TryGetValue(tagSource.SerialNumber, out PhysicalChannelSourceViewModel? source))
						source.ExplicitName = tagSource.Name;
					else
						Checker.ShouldNotBeHere();
			if(Serializer.TryDeserialize(loadInto.FileSystem, siDirectory.LedConfigurationFilePath, out LedConfigurationDto ledConfiguration))
				loadInto.Tagger.AreLedsEnabled = ledConfiguration.AreLedsEnabled;
			else
				loadInto.Tagger.AreLedsEnabled = true;
			// Local flavors pass their ForceImpedance mode and all others pass Disabled. The
			// callback receives a collection of physical channels and returns whether to proceed:
			// remote flavors show the overwrite dialog, and every other flavor always gets true.
			loadInto.ChannelPool.DeserializePhysicalChannels(loadInto.Tagger.Flavor is ILocalDeviceFlavor local
					? local.ForceImpedance					: ForceImpedanceMode.None,
				loadInto.Tagger.Flavor is IDeviceFlavor.IRemote	? ch => ConfirmServerSettingsOverwrite(ch, telemetry)
																: _	 => true
			);
			// Returns the same instance that was passed in, now populated.
			return loadInto;
		}
		/// <summary>
		/// Channels are formatted with the S specifier and deduplicated, so the message and the
		/// telemetry count use distinct names. One name gives the singular "channel"; more give
		/// "channels" and a comma-separated list.
		/// </summary>
		private static bool ConfirmServerSettingsOverwrite(IReadOnlyCollection<PhysicalChannel> mismatchedChannels, ITelemetryService telemetry)
		{	var list = mismatchedChannels
				.Select(ch => $"{ch:S}")
				.Distinct()
				.ToList();
			// The default button is No, and only an explicit Yes (true) returns true; closing the
			// dialog without a choice (null) also counts as keeping the server settings.
			bool? result = MessagingInteractions.ShowMessageBox(
				$"The input settings of the Time Tagger server differ from the settings stored in this workspace for " +
				$"channel{(list.Count == 1 ? "" : "s")} {string.Join(", ", list)}.\r\n" +
				"\r\n" +
				"Do you want to overwrite the current server settings with the settings from this workspace? " +
				"Doing so may affect other users connected to the same server.",
				"Overwrite server settings",
				MessageBoxButton.YesNo,
				MessageBoxImage.None,
				MessageBoxResult.No,
				out _
			);
			// Records how many distinct channels conflicted and which choice was made, once per
			// dialog.
			telemetry.SendEvent(new RemoteSettingsOverwriteDialogClosedTelemetryEvent(list.Count, result == true ? RemoteSettingsOverwriteDialogClosedTelemetryEvent.ResolutionResult.OverwriteServerSettings : RemoteSettingsOverwriteDialogClosedTelemetryEvent.ResolutionResult.KeepServerSettings));
			return result == true;
		}

		/// <summary>
		/// Telemetry payload for the overwrite dialog, holding the conflict count and the
		/// resolution.
		/// </summary>
		private record RemoteSettingsOverwriteDialogClosedTelemetryEvent(int ConflictingChannelsCount, RemoteSettingsOverwriteDialogClosedTelemetryEvent.ResolutionResult Result) : TelemetryEvent(1)
		{
			public enum ResolutionResult
			{
				OverwriteServerSettings,
				KeepServerSettings,
			}
		}

		/// <summary>
		/// Returns the parent directory name and name of the workspace folder with a whitespace in between. If the full path to the workspace is
		/// C:/Users/Workspaces/Testworkspace this returns "Workspaces Testworkspace"
		/// </summary>
		/// <returns>Returns the name of the workspace folder preceeded by the name of the parent directory</returns>
		private string GetBackupName()
		{	var separator = System.IO.Path.DirectorySeparatorChar;
			var separatorAlt = System.IO.Path.AltDirectorySeparatorChar;
			var fullUserFolder = FileSystem.Path.GetFullPath(Path);
			// Splitting on both separator characters handles either slash style. A folder directly
			// under a drive root, such as C:/Lab, gives "C: Lab".
			return string.Join(' ', fullUserFolder.Split([separator, separatorAlt]).TakeLast(2));
		}
	}
}
