/*
 * Holds a queue's basic settings as flat properties, and it can be filled from a
 * QueueBasicSettings DTO. ToString renders the whole object as indented JSON.
 */
using DataLayer;
using log4net;
using Newtonsoft.Json;

namespace ChimeSH.Model.Queues
{
	public class SetBasicQueueSettingsModel
	{
		public int qID { get; set; }

		public string qName { get; set; }

		public string description { get; set; }

		public int qModeID { get; set; }

		public int languageID { get; set; }

		public int licenseID { get; set; }

		public bool isEnabled { get; set; }

		public bool enableChatTranscripts { get; set; }

		public bool sendChatTranscriptsByDefault { get; set; }

		public int dispatcherID { get; set; }

		public int webClientID { get; set; }

		public bool RestartAlertManager { get; set; }

		public override string ToString()
		{
			return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
		}

		/// <summary>
		/// Declaring the copying constructor removes the implicit one, so this keeps plain
		/// construction available.
		/// </summary>
		public SetBasicQueueSettingsModel() { }

		/// <summary>
		/// Copies eleven fields across, renaming several of them; RestartAlertManager has no source
		/// in the DTO and stays false.
		/// </summary>
		public SetBasicQueueSettingsModel(DataLayer.DTOs.Queue.QueueBasicSettings model)
		{
			this.dispatcherID = model.dispatcherID;
			this.description = model.description;
			this.enableChatTranscripts = model.enableChatTranscript;
			this.sendChatTranscriptsByDefault = model.sendTranscriptsByDefault;
			this.isEnabled = model.isEnabled;
			this.languageID = model.language;
			this.licenseID = model.license;
			this.qID = model.id;
			this.qModeID = model.queueMode;
			this.qName = model.name;
			this.webClientID = model.webClientID;
		}
	}
}
