using Chime.IPC.Messages;
using log4net;
using System;
using System.Reflection;

namespace Chime.IPC
{
    public static class IpcSender
    {

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static Action<IpcMessage> _sendMsgFunc;
        public static Action<IpcMessage> SendMessage
        {
            get
            {
                if (_sendMsgFunc != null)
                    return _sendMsgFunc;

                Log.Warn("No delegate bound for sending IPC message");
                return msg => { };  // Dummy for running without an IPC sender bound
            }
            set {_sendMsgFunc = value;}
        }
    }
}
