using log4net;
using System;
using System.Linq;
using System.Management;
using System.Reflection;

namespace InstantUtils
{
  public static class ProcessUtilities
  {
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Gets process owner in form of Domain\User
    /// This is very, very slow and should be used in extreme cases only
    /// </summary>
    /// <param name="processId"></param>
    /// <returns></returns>
    public static string GetProcessOwner(int processId)
    {
      // Because processId is an int, the WQL filter can only ever hold a number.
      string query = "Select * From Win32_Process Where ProcessID = " + processId;

      try
      {
        using (var searcher = new ManagementObjectSearcher(query))
        using (var results = searcher.Get())
        {
          foreach (var mo in results.Cast<ManagementObject>())
          {
            // GetOwner fills these out-parameters: index 0 gets the user name, index 1 the domain.
            var args = new object[] { string.Empty, string.Empty };
            var returnVal = Convert.ToInt32(mo.InvokeMethod("GetOwner", args));
            // Zero means GetOwner succeeded; any other code moves on to the next match, if any.
            if (returnVal == 0)
            {
              // return GetOwner method response first arg (username) and second one (domain)
              return args[1]?.ToString() + "\\" + args[0]?.ToString();
            }
          }
        }
      }
      catch (Exception ex)
      {
        Log.Error("Exception in " + ex.TargetSite.Name, ex);
      }

      // Empty means no matching process, no owner, or a failure logged above.
      return string.Empty;
    }
  }
}
