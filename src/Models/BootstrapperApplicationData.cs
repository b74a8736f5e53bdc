using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace EvteTo.ViewClient.Models
{
    /// <summary>
    /// The bundle's packages as Burn describes them in BootstrapperApplicationData.xml, which it
    /// lays beside this assembly. The detect and plan callbacks keep each package's state here.
    /// </summary>
    public class BootstrapperApplicationData
    {
        private const string FileName = "BootstrapperApplicationData.xml";

        private static readonly XNamespace Namespace = "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        public class Package
        {
            public string Id { get; set; }

            public string DisplayName { get; set; }

            public PackageState State { get; set; }
        }

        public class Bundle
        {
            public List<Package> Packages { get; } = new List<Package>();
        }

        public Bundle Data { get; private set; }

        public BootstrapperApplicationData()
        {
            Data = new Bundle();
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), FileName);
            // One WixPackageProperties element a package, in the bundle's chain order.
            foreach (XElement element in XDocument.Load(path).Root.Elements(Namespace + "WixPackageProperties"))
            {
                Data.Packages.Add(new Package
                {
                    Id = (string)element.Attribute("Package"),
                    DisplayName = (string)element.Attribute("DisplayName")
                });
            }
        }
    }
}
