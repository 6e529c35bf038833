/*
 * Holds a text resource and its content type; type is 2 unless it is set otherwise.
 */
using DataLayer;
using log4net;
using Newtonsoft.Json;

namespace ChimeSH.Model.Queues
{
	public class PreviewTextModel
	{
		public string textResource { get; set; }
		public int type { get; set; } = 2;
		public string ContentType { get; set; }
	}
}
