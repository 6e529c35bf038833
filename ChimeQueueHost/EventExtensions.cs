using log4net;
using System;
using System.Reflection;
using System.Threading;

namespace LyncOnlineQueue
{
    public static class EventExtensions
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void Raise(this EventHandler handler, object sender, EventArgs args)
        {
            if (handler == null)
            {
                return;
            }

            try
            {
                handler(sender, args);
            }
            catch (Exception x)
            {
                Log.Error("Exception in " + x.TargetSite.Name, x);
            }
        }

        public static void Raise<T>(this EventHandler<T> handler, object sender, T args)
        {
            if (handler == null)
            {
                return;
            }

            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    handler(sender, args);
                }
                catch (Exception x)
                {
                    Log.Error("Exception in " + x.TargetSite.Name, x);
                }
            });
        }
    }
}
