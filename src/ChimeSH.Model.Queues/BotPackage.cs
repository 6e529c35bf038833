using System.IO;
using Newtonsoft.Json.Linq;

namespace ChimeSH.Model.Queues
{
    /// <summary>A Teams app package: its manifest and the zip (manifest.json and icons) uploaded to the app catalog.</summary>
    public class BotPackage
    {
        public JObject Manifest { get; set; }

        public MemoryStream Zip { get; set; }

        /// <summary>
        /// Read from the parsed manifest on each call. InstallApp and InstallApps match ID against
        /// TeamsApp.ExternalId.
        /// </summary>
        public string ID => (string)Manifest["id"];

        public string Name => (string)Manifest["name"]?["short"];

        public string Version => (string)Manifest["version"];
    }
}
