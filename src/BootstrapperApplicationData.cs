using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BootstapperUX
{
    /// <summary>
    /// The bundle as Burn describes it in BootstrapperApplicationData.xml, which it writes into
    /// the folder of the bootstrapper application.
    /// </summary>
    public class BootstrapperApplicationData
    {
        private static readonly XNamespace ManifestNamespace = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        public class Package
        {
            public string Id { get; set; }
            public string DisplayName { get; set; }
            public PackageState State { get; set; }
        }

        public class Bundle
        {
            public string Name { get; set; }
            public List<Package> Packages { get; set; }

            /// <summary>
            /// Returns the package with this Id, or null if the bundle has none.
            /// </summary>
            public Package GetPackage(string Id)
            {
                return Packages.FirstOrDefault(Package => Package.Id == Id);
            }
        }

        public Bundle Data { get; private set; }

        public BootstrapperApplicationData()
        {
            var Root = XDocument.Load(Path.Combine(ViewModel.GetAssemblyDirectory(), "BootstrapperApplicationData.xml")).Root;
            Data = new Bundle
            {
                Name = (string)Root.Element(ManifestNamespace + "WixBundleProperties").Attribute("DisplayName"),
                Packages = Root.Elements(ManifestNamespace + "WixPackageProperties").Select(Element => new Package
                {
                    Id = (string)Element.Attribute("Package"),
                    DisplayName = (string)Element.Attribute("DisplayName")
                }).ToList()
            };
        }
    }
}
