/*
 * View model built from the Nancy request context through ModelBase, holding a queue name and a
 * list of session details. Both are set once in the constructor and are read-only afterwards.
 */
using System.Collections.Generic;
using ChimeSH.Model.Common;
using DataLayer.DTOs;
using Nancy;

namespace ChimeSH.Model.Session
{
    public class QueueSessionToolsModel : ModelBase
    {
        public List<SessionDetailsTemp> Sessions { get; }
        public string QueueName { get; }

        public QueueSessionToolsModel(NancyContext context, List<SessionDetailsTemp> sessions, string queueName) : base(context)
        {
            Sessions = sessions;
            QueueName = queueName;
        }
    }
}
