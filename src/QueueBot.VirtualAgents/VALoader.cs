/*
 * Finds virtual agents in the Plugins folder, both in compiled .dll assemblies and in .cs files
 * compiled at run time, and prepares them for registration. LoadVirtualAgentSourceCode gathers
 * agent instances mapped to their file names, plus error texts for .cs files that failed.
 * LoadVirtualAgents then runs each agent's Load under a time limit, hands the agent the plugin
 * manager and links it to a database record. Only agents that load and end up with a database id
 * of 0 or more are returned. With updateDB set, database rows are created, updated or disabled to
 * match what was loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Chime.Settings;
using CsQuery.ExtensionMethods.Internal;
using DataLayer;
using log4net;

namespace QueueBot.VirtualAgents
{
    /// <summary>
    /// Result of plugin discovery; null arguments become empty collections, so callers can always
    /// enumerate both members.
    /// </summary>
    public class LoadResult
    {
        public Dictionary<IVirtualAgent, string> VirtualAgents { get; }
        public List<string> Errors { get; }
        /// <summary>
        /// True as soon as any error string is present; PluginManager.Load throws on it after
        /// registering the agents.
        /// </summary>
        public bool HasErrors => Errors.Any();

        public LoadResult(Dictionary<IVirtualAgent, string> vas, List<string> errors)
        {
            VirtualAgents = vas ?? new Dictionary<IVirtualAgent, string>();
            Errors = errors ?? new List<string>();
        }
    }

    /// <summary>
    /// Outcome of one agent's Load call. ID can be set because it is filled in later from the
    /// database, and -1 means no id was obtained.
    /// </summary>
    public class VirtualAgentLoadResult
    {
        public bool Succeeded { get; }
        public VirtualAgentProps VirtualAgentProps { get; }
        public IVirtualAgent VirtualAgent { get; }
        public int ID { get; set; }

        public VirtualAgentLoadResult(bool success, IVirtualAgent va, VirtualAgentProps vaProps)
        {
            Succeeded = success;
            VirtualAgentProps = vaProps;
            VirtualAgent = va;
            ID = -1;
        }

        /// <summary>
        /// Used as the default when Load throws or does not finish in time; its null props make
        /// LoadVirtualAgents skip the agent.
        /// </summary>
        public static VirtualAgentLoadResult Empty()
        {
            return new VirtualAgentLoadResult(false, null, null);
        }
    }

    /// <summary>
    /// Loads VAs from disk and registers them with the PluginManager
    /// </summary>
    public class VALoader
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Handed to every agent that loads through SetPluginManager.
        /// </summary>
        private readonly IPluginManager _pluginManager;

        public VALoader(IPluginManager pm)
        {
            _pluginManager = pm;
        }

        /// <summary>
        /// Processes each agent in dictionary order, and a failure of one agent is logged and
        /// skipped without stopping the rest. logField collects a per-file summary that is logged
        /// once at the end.
        /// </summary>
        internal List<VirtualAgentLoadResult> LoadVirtualAgents(Dictionary<IVirtualAgent, string> virtualAgents, bool updateDB)
        {
            StringBuilder logField = new StringBuilder("\nLoading Virtual Agents");
            
            var retList = new List<VirtualAgentLoadResult>();
            // Run each "plugin" and collect its result
            foreach (var pair in virtualAgents)
            {
                var va = pair.Key;
                var fileName = pair.Value;

                VirtualAgentLoadResult result;

                try
                {
                    // LoadVaInTask catches exceptions from the agent's Load itself, so this catch
                    // sees only failures outside that call.
                    result = LoadVaInTask(va);
                }
                catch (Exception ex)
                {
                    Log.Error($"Error loading VA {va.GetType().Name} from {fileName}", ex);
                    continue;
                }

                // Null props come from a Load that timed out or threw, or from an agent that
                // returned none; without props there is no name or version to match in the
                // database.
                if (result.VirtualAgentProps == null)
                {
                    Log.Error($"Unable to load. Virtual Agent returned a null VirtualAgentProps object: {fileName}");
                    continue;
                }

                var props = result.VirtualAgentProps;

                //add filename to props
                props.FileName = fileName;

                logField.Append("\n" + "\tFile: " + fileName);
                // if it was a successful load of the program, 
                if (result.Succeeded)
                {
                    //set the props of the program and make it accessible to the host
                    va.SetPluginManager(_pluginManager);

                    // Reset so that a failed lookup followed by a failed or skipped create leaves
                    // the agent out at the id check below.
                    result.ID = -1;

                    // Get VA from database
                    try
                    {
                        // Try to get the virtual agent id from the database
                        result.ID = VirtualAgentData.Instance.GetVirtualAgentID(props);

                        // If updateDatabasaeFromLoadedData is true then update the database entry with values from the loaded virtual agent
                        if (updateDB)
                        {
                            logField.Append(
                                $"\n\tLoaded virtual agent {props.Name} version {props.Version} found in the database, going to update db columns");
                            VirtualAgentData.Instance.UpdateVirtualAgent(result.ID, props, logField);
                        }
                    }
                    catch (Exception lookupEx)
                    {
                        // A lookup that throws is handled as a missing record: with updateDB the
                        // agent is created and gets the new id, otherwise the error is only logged
                        // and the id stays -1.
                        if (updateDB)
                        {
                            try
                            {
                                // Try to create the virtual agent in the database. This will throw an exception if it already exists
                                result.ID = VirtualAgentData.Instance.CreateVirtualAgent(props);
                            }
                            catch (Exception e)
                            {
                                Log.Error("error creating virtual agent" + e.Message, e);
                            }
                        }
                        else
                        {
                            Log.Error("Exception in " + lookupEx.TargetSite.Name, lookupEx);
                        }
                    }

                    // If we have an id at this point then we have a virtual agent assigned to an id
                    if (result.ID >= 0)
                    {
                        // Only agents with an id reach PluginManager; an agent that loaded but has
                        // no database id is left out of the result.
                        logField.Append($"\n\tLoaded virtual agent with id {result.ID}.\n" +
                                        $"\tMapping virtual agent to data: {props.Name} {props.Version}");
                        retList.Add(result);
                    }
                }
                else
                {
                    // Failed loads are never returned; with updateDB an existing record is
                    // refreshed from the props and then marked disabled.
                    Log.Warn($"The virtual agent {props.Name} version {props.Version} did not load successfully");

                    // Check if the VA is in the database
                    // If the VA has already been created in the database, we update the database to reflect the fact that the VA failed to load
                    if (updateDB)
                    {
                        try
                        {
                            var id = VirtualAgentData.Instance.GetVirtualAgentID(props);
                            // A value of -1 from GetVirtualAgentID means no record exists, and
                            // then nothing is written.
                            if (id != -1)
                            {
                                Log.Debug($"Setting unloaded virtual agent to disabled.");
                                try
                                {
                                    // Here we update the DB to reflect the data coming from the unloaded virtual agent, even though it failed to load
                                    // then we set it's status to disabled
                                    VirtualAgentData.Instance.UpdateVirtualAgent(id, props, logField);
                                    VirtualAgentData.Instance.SetVirtualAgentStatus(id, false);
                                }
                                catch (Exception e)
                                {
                                    Log.Error("error updating virtual agent" + e.Message, e);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Warn("Unloaded virtual agent not found in the database, doing nothing more.", e);
                        }
                    }
                }
            }
            
            // log all of the virtual agent data obtained from loading.
            Log.Debug(logField.ToString());

            return retList;
        }

        /// <summary>
        /// With isTest set, the mocks are returned as they are with no errors and the disk is not
        /// read; a null mocks dictionary becomes empty through LoadResult.
        /// </summary>
        internal static LoadResult LoadVirtualAgentSourceCode(bool isTest = false, Dictionary<IVirtualAgent, string> mockVirtualAgents = null)
        {
            if (isTest)
            {
                return new LoadResult(mockVirtualAgents, new List<string>());
            }

            var assemblyVas = LoadAssemblies();

            // Only .cs files add error texts; .dll problems are logged inside LoadAssemblies and
            // not returned.
            LoadResult loadRes = LoadFiles();

            // combine the two dictionaries. These should be disjoint sets by definition
            assemblyVas.AddRange(loadRes.VirtualAgents);

            // The merged dictionary keeps the file name from both sources, and the returned errors
            // are the .cs ones.
            return new LoadResult(assemblyVas, loadRes.Errors);
        }

        /// <summary>
        /// Runs virtualAgent.Load on a pool thread and waits up to VirtualAgentLoadTimeout
        /// milliseconds. A false result from Wait does not stop the task, and the method then
        /// returns whatever ret holds at that moment, normally the Empty result.
        /// </summary>
        private static VirtualAgentLoadResult LoadVaInTask(IVirtualAgent virtualAgent)
        {
            VirtualAgentLoadResult ret = VirtualAgentLoadResult.Empty();

            bool loadedInTime = Task.Run(() =>
            {
                try 
                {
                    // Item1 is the success flag and Item2 the props; both are kept even when the
                    // flag is false, so a failed load can still be recorded in the database.
                    Tuple<bool, VirtualAgentProps> loaded = virtualAgent.Load();
                    ret = new VirtualAgentLoadResult(loaded.Item1, virtualAgent, loaded.Item2);
                }
                catch(Exception e) 
                {
                    // Caught here, so ret stays Empty and the agent is later skipped for having
                    // null props.
                    Log.Error("Exception in " + e.TargetSite.Name, e);
                }
            }).Wait(ChimeSettings.VirtualAgent.VirtualAgentLoadTimeout);

            if (loadedInTime)
            {
                Log.Info($"Loaded virtual agent " + virtualAgent.GetType().Name + " " + ret.VirtualAgentProps?.FileName);
            }
            else 
            {
                Log.Error($"Failed to load virtual agent {virtualAgent.GetType().Name} within timeout ({ChimeSettings.VirtualAgent.VirtualAgentLoadTimeout} ms)");
            }

            return ret;
        }

        /// <summary>
        /// Looks in the Plugins directory for .dll assemblies and loads them into memory
        /// </summary>
        private static Dictionary<IVirtualAgent, string> LoadAssemblies()
        {
            var virtualAgents = new Dictionary<IVirtualAgent, string>();

            // The path is relative to the process's current directory, and only the top level of
            // the folder is searched.
            var fileNames = Directory.GetFiles("Plugins", "*.dll");
            var sb = new StringBuilder("\nAdding assemblies.");

            foreach (var fileName in fileNames)
            {
                try
                {
                    var vasInFile = LoadFromFile(fileName, sb);

                    foreach (var virtualAgent in vasInFile)
                    {
                        // When two agents compare equal, the first file name seen is kept.
                        if (!virtualAgents.ContainsKey(virtualAgent))
                        {
                            virtualAgents.Add(virtualAgent, fileName);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error combining dictionaries LoadFromAssembly and plugIns: " + e.Message);
                }
            }
            Log.Info(sb.ToString());

            return virtualAgents;
        }

        /// <summary>
        /// Loads a virtual agent from a .dll file including all embedded Types
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="sb"></param>
        /// <returns></returns>
        private static List<IVirtualAgent> LoadFromFile(string fileName, StringBuilder sb)
        {
            // LoadFrom failures, such as a file that is not a valid assembly, go up to
            // LoadAssemblies, which logs them and skips the file.
            var assembly = System.Reflection.Assembly.LoadFrom(fileName);
            sb.Append("\nAdding assembly Name: " + assembly.FullName + "\n");

            // Every exported concrete type that implements IVirtualAgent is created through its
            // public parameterless constructor, so one .dll can yield several agents. Interfaces
            // carry the Abstract flag, so IVirtualAgent itself is excluded. ToList runs the lazy
            // query, and that is when the type names are appended to sb.
            return assembly.ExportedTypes
                .Where(type =>
                    typeof(IVirtualAgent).IsAssignableFrom(type) && !type.Attributes.HasFlag(TypeAttributes.Abstract))
                .Select(vaType =>
                {
                    try
                    {
                        sb.AppendLine("\tType: " + vaType.Name);
                        return (IVirtualAgent)Activator.CreateInstance(vaType);
                    }
                    catch (Exception e)
                    {
                        Log.Error("Exception in " + e.TargetSite.Name + " loading virtual agent type " + vaType.Name, e);
                        // A type whose constructor throws is removed by the null filter below
                        // instead of failing the whole file.
                        return null;
                    }
                })
                .Where(va => va != null)
                .ToList();
        }

        /// <summary>
        /// Looks in the Plugins directory for .cs C# code files, which it compiles and loads
        /// </summary>
        /// <returns></returns>
        private static LoadResult LoadFiles()
        {
            var virtualAgents = new Dictionary<IVirtualAgent, string>();
            var errors = new List<string>();

            // Uses the same relative Plugins folder as LoadAssemblies.
            var fileNames = Directory.GetFiles("Plugins", "*.cs");

            var sb = new StringBuilder("\nAdding .cs files.");

            foreach (var fileName in fileNames)
            {
                try
                {
                    var assembly = CSScriptLibrary.CSScript.LoadCode(File.ReadAllText(fileName)); // dynamically compile the source file
                    var helper = new CSScriptLibrary.AsmHelper(assembly);
                    // Only the first concrete IVirtualAgent type in each .cs file is used, and any
                    // others are ignored.
                    var type = assembly.ExportedTypes.FirstOrDefault(vaType =>
                        typeof(IVirtualAgent).IsAssignableFrom(vaType) &&
                        !vaType.Attributes.HasFlag(TypeAttributes.Abstract));

                    if (type == null)
                    {
                        Log.Warn("No VA types found in " + fileName);
                        continue;
                    }

                    // CreateObject is given the short type name, not the full name.
                    var va = (IVirtualAgent) helper.CreateObject(type.Name);

                    if (virtualAgents.ContainsKey(va))
                        continue;

                    sb.Append($"\n\tAdding virtual agent {type.Name} from .cs file {fileName}");
                    virtualAgents.Add(va, fileName);
                }
                catch (csscript.CompilerException e)
                {
                    // Rewrites the temporary compilation path in the compiler message to the
                    // plugin's file name, so the error points at the .cs file. The text then
                    // becomes part of the exception that PluginManager.Load throws.
                    string error = Regex.Replace(e.Message, "(.+).tmp", fileName);
                    errors.Add("COMPILATION ERROR: " + error);
                    sb.Append("\n\tCOMPILATION ERROR: " + error + "\n");
                    Log.Error(error, e);
                }
                catch (Exception e)
                {
                    Log.Error("Exception in " + e.TargetSite.Name, e);
                    // Other failures, such as a type that cannot be created, are recorded as the
                    // file name plus the message, and they also make Load throw.
                    errors.Add(fileName + " - " + e.Message);
                }
            }
            
            Log.Info(sb.ToString());

            return new LoadResult(virtualAgents, errors);
        }
    }
}
