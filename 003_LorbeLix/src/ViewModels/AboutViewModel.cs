using ReactiveUI;

using LorbeLix.Foundation;
using LorbeLix.Instruments;

using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Documents;

namespace LorbeLix.ViewModels
{
    /// <summary>
    /// Immutable pair of a vendor label and its license text; nothing is re-read after the
    /// constructor runs.
    /// </summary>
    public class SoftwareLicense
    {
        public SoftwareLicense(string wendor, string licenseFileName)
        {
            // The folder is resolved from the entry assembly's location, not the current working
            // directory. The null-forgiving operators assume an entry assembly with a resolvable
            // directory exists.
            string directory = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)!, "licenses");

            Wendor = wendor;
            LicenseFilePath = Path.Combine(directory, licenseFileName);
            // The read is synchronous and happens once per entry, so building AboutViewModel does
            // file I/O for every license listed below.
            try
            {
                LicenseText = File.ReadAllText(LicenseFilePath);
            }
            catch
            {
                // Any read failure, such as a missing file or denied access, is swallowed. The
                // entry then shows this placeholder, so one bad file does not stop the About view
                // from being built.
                LicenseText = "Cannot read license";
            }
        }

        public string Wendor { get; }

        public string LicenseFilePath { get; }

        public string LicenseText { get; }
    }

    public class AboutViewModel : ReactiveObject
    {
        private FlowDocument _document;
        private string _productName;
        private SoftwareLicense[] _softwareLicenses;

        public AboutViewModel()
        {
            ProductInfo productInfo = ProductInfo.Instance;
            ProductName = productInfo.ProductName;

            // Kept in a local so the exact instance can be removed by reference after the document
            // has been assembled.
            Paragraph timeTaggerParagraph = new()
            {
                Inlines =
                {
                    new Bold(new Run("Time Tagger\n")),
                    new Run(InstrumentsContext.Version),
                    new Run("\n"),
                    new Run(InstrumentsContext.CompilerVersion),
                },
            };

            Document = new FlowDocument
            {
                Blocks =
                {
                    new Paragraph
                    {
                        Inlines =
                        {
                            new Run(productInfo.Version),
                            new Run("\n"),
                            new Run(productInfo.Timestamp),
                        },
                    },
                    timeTaggerParagraph,
                    new Paragraph(new Run(productInfo.Copyright)),
                    new Paragraph
                    {
                        Inlines =
                        {
                            new Run("Time Tagger Lab includes various open source software.\nThe licenses can be seen in the "),
                            new Bold(new Run("Licenses")),
                            new Run(" tab."),
                        },
                    },
                },
            };

            // For example, when both values are "2.17.0", the separate paragraph would only repeat
            // the same number, so it is dropped.
            if (productInfo.VersionSimplified == InstrumentsContext.Version)
            {
                Document.Blocks.Remove(timeTaggerParagraph);
            }

            SoftwareLicenses = new[]
            {
                new SoftwareLicense("Dynamic Data", "DynamicData.txt"),
                new SoftwareLicense("MahApps", "MahApps.txt"),
                new SoftwareLicense("Microsoft.Extensions", "Microsoft.Extensions.txt"),
                new SoftwareLicense("Microsoft.Xaml.Behaviors", "Microsoft.Xaml.Behaviors.txt"),
                new SoftwareLicense("ReactiveUI", "ReactiveUI.txt"),
                new SoftwareLicense("Splat", "Splat.txt"),
                new SoftwareLicense("Testably.Abstractions", "Testably.Abstractions.txt"),
            };
        }

        public FlowDocument Document
        {
            get => _document;
            set { this.RaiseAndSetIfChanged(ref _document, value); }
        }

        public string ProductName
        {
            get => _productName;
            set { this.RaiseAndSetIfChanged(ref _productName, value); }
        }

        public SoftwareLicense[] SoftwareLicenses
        {
            get => _softwareLicenses;
            set { this.RaiseAndSetIfChanged(ref _softwareLicenses, value); }
        }
    }
}
