/*
 * Describes one expert's membership on a queue and maps it to and from the Data.QueueExpert
 * entity. A settings entry's role is turned into the isManager and readOnly flags. Create builds a
 * new entity for a given queue, Update copies the editable flags onto an existing one, and New
 * gives the default membership for an expert.
 */
using DataLayer.Data;
using Newtonsoft.Json;
using System;

namespace DataLayer.DTOs
{
    public class QueueExpert
    {
        public int id { get; set; }
        public int priority { get; set; }
        public bool isManager { get; set; }
        public bool disabledAtStart { get; set; }
        public bool? readOnly { get; set; }
        public Queue.QueueExpertRole role { get; set; }

        public QueueExpert() { }

        private QueueExpert(int ID, int Priority, bool IsManager, bool DiabledAtStart, bool ReadOnly)
        {
            this.id = ID;
            this.priority = Priority;
            this.isManager = IsManager;
            this.disabledAtStart = DiabledAtStart;
            this.readOnly = ReadOnly;
        }

        /// <summary>
        /// The switch on role alone decides the final isManager and readOnly. Agent gives neither,
        /// Reviewer gives readOnly, Manager gives isManager, and any other value is treated like
        /// Agent.
        /// </summary>
        public QueueExpert (Queue.QueueSettingsExpert agent)
        {
            this.disabledAtStart = agent.disabledAtStart;
            this.id = agent.id;
            this.priority = agent.priority;

            if (agent.readOnly == true)
            {
                this.isManager = false;
            }

            switch (agent.role)
            {
                case Queue.QueueExpertRole.Agent:
                    {
                        this.isManager = false;
                        this.readOnly = false;
                        break;
                    }
                case Queue.QueueExpertRole.Reviewer:
                    {
                        this.isManager = false;
                        this.readOnly = true;
                        break;
                    }
                case Queue.QueueExpertRole.Manager:
                    {
                        this.isManager = true;
                        this.readOnly = false;
                        break;
                    }
                default:
                   {
                        this.isManager = false;
                        this.readOnly = false;
                        break;
                   }
            }
        }

        /// <summary>
        /// New rows start unarchived, outside any group, and stamped with the current UTC time.
        /// </summary>
        public DataLayer.Data.QueueExpert Create (int queueId)
        {
            var expertOnQueue = new DataLayer.Data.QueueExpert
            {
                ExpertID = this.id,
                Priority = this.priority,
                IsManager = this.isManager,
                ReadOnly = this.readOnly,
                DisabledAtStart = this.disabledAtStart,
                QueueID = queueId,
                AddedTimestamp = DateTime.UtcNow,
                IsArchived = false,
                GroupID = null
            };

            return expertOnQueue;
        }

        /// <summary>
        /// Default membership: an active plain agent with priority 1.
        /// </summary>
        public static QueueExpert New (int expertId)
        {
            return new QueueExpert()
            {
                id = expertId,
                disabledAtStart = false,
                isManager = false,
                priority = 1,
                readOnly = false,
                role = Queue.QueueExpertRole.Agent
            };
        }

        /// <summary>
        /// Only the four flags change; the entity's expert, queue, group, timestamp and archive
        /// state stay as they are.
        /// </summary>
        public void Update (DataLayer.Data.QueueExpert updateExpert)
        {
            updateExpert.IsManager = this.isManager;
            updateExpert.Priority = this.priority;
            updateExpert.ReadOnly = this.readOnly;
            updateExpert.DisabledAtStart = this.disabledAtStart;
        }

        public override string ToString ()
        {
            return JsonConvert.SerializeObject (this, Formatting.Indented);
        }
    }


}
