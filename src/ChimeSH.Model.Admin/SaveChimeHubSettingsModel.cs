/*
 * Plain data holder with two string properties, baseUrl and engineID; it has no methods and does
 * no validation.
 */
using System.Data.SqlClient;
using System.Xml.Serialization;
using Chime;
using Chime.Enums;
using Chime.IPC;
using Chime.Settings;
using ChimeSH.Model.Admin;
using ChimeSH.PresencePolling;
using DataLayer;
using log4net;

namespace ChimeSH.Model.Admin
{
	public class SaveChimeHubSettingsModel
	{
		public string baseUrl { get; set; }
		public string engineID { get; set; }
	}
}
