using System.Xml.Serialization;

namespace Chime.Settings
{
    /// <summary>
    /// Settings for testing and troubleshooting (ChimeSettings.Debug); all off normally.
    /// </summary>
    public class DebugSection
    {
        /// <summary>Whether this Chime only shows data and starts no queues (element "readonlyView").</summary>
        [XmlElement("readonlyView")]
        public bool IsReadonly { get; set; }

        /// <summary>Simulates a failed presence query every this many polls (0: never).</summary>
        public int FlakyPresenceQueryEveryXPolls { get; set; }

        /// <summary>Simulates queues failing to start.</summary>
        public bool FlakyQueueStartup { get; set; }

        /// <summary>Simulates an error in tracking bot sessions.</summary>
        public bool SimulateBotSessionTrackingError { get; set; }

        /// <summary>Run-time state of the simulated invitation errors; not stored.</summary>
        [XmlIgnore]
        public bool LastInviteWasError { get; set; }
    }
}
