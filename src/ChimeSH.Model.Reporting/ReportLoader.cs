/*
 * Scans each non-dynamic loaded assembly for concrete, non-generic IReport classes that have a
 * public parameterless constructor. It creates one instance of each and returns them keyed by
 * simple class name. When two classes share a name, the first one found is kept and later ones are
 * logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Chime.ReportUtilities;
using Chime.Utils;
using log4net;

namespace ChimeSH.Model.Reporting
{
    /// <summary>Finds the report classes in the loaded assemblies and keeps one instance of each by class name.</summary>
    public class ReportLoader
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public IDictionary<string, IReport> LoadReports()
        {
            // Keys ignore case, so "SalesReport" and "salesreport" collide and the second is
            // skipped with a warning.
            var reports = new Dictionary<string, IReport>(StringComparer.OrdinalIgnoreCase);
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => a.GetLoadableTypes()))
            {
                if (!type.IsClass || type.IsAbstract || type.ContainsGenericParameters || !typeof(IReport).IsAssignableFrom(type)
                    || type.GetConstructor(Type.EmptyTypes) == null)
                {
                    continue;
                }
                if (reports.ContainsKey(type.Name))
                {
                    Log.Warn("Report " + type.FullName + " skipped: another report is named " + type.Name);
                    continue;
                }
                try
                {
                    reports[type.Name] = (IReport)Activator.CreateInstance(type);
                }
                catch (Exception e)
                {
                    // A constructor that throws drops only that report, and the scan continues
                    // with the next type.
                    Log.Error("Unable to load report " + type.FullName, e);
                }
            }
            Log.Info("Loaded " + reports.Count + " reports");
            return reports;
        }
    }
}
