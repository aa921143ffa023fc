namespace LorbeLix.Foundation;

using System.Reflection;

public class ProductInfo
{
    public static readonly ProductInfo Instance = new();

    private ProductInfo()
    {
        var entry = Assembly.GetEntryAssembly();
        ProductName = entry?.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "Time Tagger Lab";
        Version = entry?.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attr => attr.Key == "GitDescribeVersion")?.Value ?? "-";
        // Cutting at "-0-" drops a zero-commit suffix, so "1.4.2-0-gabc" gives "1.4.2";
        // MainVersion keeps the text before the first hyphen, which is empty for the "-" default.
        VersionSimplified = Version.Split("-0-")[0];
        MainVersion = Version.Split("-")[0];
        Timestamp = entry?.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(attr => attr.Key == "Timestamp")?.Value ?? "-";

        FriendlyDescription = Version + " " + Timestamp.Split()[0];
        Copyright = entry?.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "-";
    }

    public string ProductName { get; }
    public string Version { get; }
    public string VersionSimplified { get; }
    public string MainVersion { get; }
    public string Timestamp { get; }
    public string FriendlyDescription { get; }
    public string Copyright { get; }
    public string CompanyName => "Northwind Devices";
}
