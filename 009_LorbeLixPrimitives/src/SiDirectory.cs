/*
 * Builds the file and folder paths the program reads and writes. Workspace paths are combined from
 * WorkspaceDirectory, which stays null until SetWorkspace is called. Per-user layout, settings and
 * window files sit under the roaming application-data folder, in company and product subfolders.
 * Default workspace, file and autosave folders sit under the Documents folder, in a product
 * subfolder. Every path is recomputed on each access, so a later SetWorkspace moves all workspace
 * paths at once.
 */
namespace LorbeLix.Primitives;

public class SiDirectory
{
   private const string _layoutFileName = "Layout.xml";
   private const string _defaultLayoutFileName = "Default Layout.xml";
   private const string _processorLayoutFileName = "Processor Layout.xml";
   private const string _windowPersistenceFileName = "WindowPersistence.xml";

   public string WorkspaceDirectory { get; private set; }

   /// <summary>
   /// Check this before reading any workspace-based path, because Path.Combine throws
   /// ArgumentNullException while WorkspaceDirectory is null.
   /// </summary>
   public bool IsWorkspaceConfigured => WorkspaceDirectory is not null;

   public string MeasurementDirectory => System.IO.Path.Combine(WorkspaceDirectory, "Measurements");

   public string ProcessorDirectory => System.IO.Path.Combine(WorkspaceDirectory, "Processors");

   public string ChannelPoolFilePath => System.IO.Path.Combine(WorkspaceDirectory, "Channels.cfg");

   public string TagSourcesFilePath => GetTagSourcesFilePath(WorkspaceDirectory);

   /// <summary>
   /// Static so that a sources file path can be built for any profile root without a configured
   /// instance.
   /// </summary>
   public static string GetTagSourcesFilePath(string profileRoot) => System.IO.Path.Combine(profileRoot, "Sources.cfg");

   public string SoftwareClockFilePath => System.IO.Path.Combine(WorkspaceDirectory, "Clock.cfg");

   public string ServerConfigurationFilePath => System.IO.Path.Combine(WorkspaceDirectory, "Server.cfg");

   public string LedConfigurationFilePath => System.IO.Path.Combine(WorkspaceDirectory, "LEDs.cfg");

   public string LayoutFilePath => System.IO.Path.Combine(WorkspaceDirectory, _layoutFileName);

   /// <summary>
   /// The result is the ApplicationData folder followed by a company subfolder and then a product
   /// subfolder.
   /// </summary>
   public string ApplicationSpecialFolder => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), _companyName, _productName);

   public string SpecialLayoutFilePath => System.IO.Path.Combine(ApplicationSpecialFolder, _layoutFileName);

   public string DefaultLayoutFilePath => System.IO.Path.Combine(ApplicationSpecialFolder, _defaultLayoutFileName);

   public string ProcessorLayoutFilePath => System.IO.Path.Combine(ApplicationSpecialFolder, _processorLayoutFileName);

   public string ApplicationSettingsPath => System.IO.Path.Combine(ApplicationSpecialFolder, "Settings.json");

   public string WindowPersistenceFilePath => System.IO.Path.Combine(ApplicationSpecialFolder, _windowPersistenceFileName);

   public string DefaultWorkspaceDirectory => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), _productName, "Workspaces", "Default");

   public string DefaultFileWriterDirectory => System.IO.Path.Combine(
         System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
         _productName,
         "Time Tag Files");

   public string DefaultAutosaveDirectory => System.IO.Path.Combine(
      System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
      _productName,
      "Measurement Data");

   /// <summary>
   /// Reads the BaseDirectory value under the company's Time Tagger key in HKEY_LOCAL_MACHINE. It
   /// yields null when the key or value is missing or when the value is not a string.
   /// </summary>
   public string? TTDriverBasePath => Microsoft.Win32.Registry.GetValue(
      @"HKEY_LOCAL_MACHINE\SOFTWARE\" + _companyName + @"\Time Tagger",
      "BaseDirectory",
      null) as string;

   public void SetWorkspace(string path) => WorkspaceDirectory = path;

   /// <summary>
   /// Both fields are read once per instance from ProductInfo, and the path properties above use
   /// them on each access.
   /// </summary>
   private readonly string _productName = LorbeLix.Foundation.ProductInfo.Instance.ProductName;
   private readonly string _companyName = LorbeLix.Foundation.ProductInfo.Instance.CompanyName;
}
