/*
 * Builds the same generated manifest that the log zip stores as SystemInfo.txt and returns it as a
 * text file download.
 */
using System.IO;
using ChimeSH.Modules;
using Nancy;

namespace ChimeSH.Model.Logs
{
    public static class SystemInfoModel
    {
        public static Response GetResponse()
        {
            using (var mem = new MemoryStream())
            using (var textWriter = new StreamWriter(mem))
            {
                ManifestGenerator.GenerateManifest(textWriter);

                mem.Position = 0;

                // ToArray returns the whole buffer whatever its position.
                return NancyUtils.TextFileResponse(mem.ToArray(), "SystemInfo.txt");
            }
        }
    }
}
