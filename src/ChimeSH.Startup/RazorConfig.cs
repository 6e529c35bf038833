/*
 * Tells the Nancy Razor view engine which assemblies to reference and which namespaces to import
 * when it compiles views. Views can then use these types without full names or using directives.
 */
using System.Collections.Generic;
using Nancy.ViewEngines.Razor;

namespace ChimeSH.Startup
{
    public class RazorConfig : IRazorConfiguration
    {
        #region IRazorConfiguration Members

        /// <summary>
        /// Entries are assembly names, not file paths.
        /// </summary>
        public IEnumerable<string> GetAssemblyNames()
        {
            yield return "InstantUtils";
            yield return "DataLayer";
            yield return "QueueBot";
            yield return "Chime.Enums";
            yield return "Chime.Settings";
            yield return "Chime.Utils";
            yield return "QueueBot.Interfaces";
            yield return "Microsoft.MarkedNet";
            yield return "Microsoft.Bot.Connector.DirectLine";
        }

        public IEnumerable<string> GetDefaultNamespaces()
        {
            yield return "InstantUtils";
            yield return "DataLayer";
            yield return "QueueBot";
            yield return "QueueBot.Core";
            yield return "QueueBot.Interfaces";
            yield return "Chime.Enums";
            yield return "Chime.Settings";
            yield return "Chime.Utils";
        }

        /// <summary>
        /// The namespace of each view's model type is imported as well.
        /// </summary>
        public bool AutoIncludeModelNamespace => true;

        #endregion
    }
}
