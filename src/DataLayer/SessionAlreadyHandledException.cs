using System;

namespace DataLayer
{
    [Serializable]
    public class SessionAlreadyHandledException : Exception
    {
        public SessionAlreadyHandledException(string msg) : base(msg)
        {
        }
    }
}
