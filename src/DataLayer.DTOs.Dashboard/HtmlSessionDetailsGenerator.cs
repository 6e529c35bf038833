using RazorEngine;
using RazorEngine.Configuration;
using RazorEngine.Templating;
using System.Text;

namespace DataLayer.DTOs.Dashboard {
	public class HtmlSessionDetailsGenerator {
		private static readonly IRazorEngineService _razorEngine;

		public SessionDetails Details { get; }
		public bool ShowPrintButton { get; set; }

		public HtmlSessionDetailsGenerator(SessionDetails details) {
			Details = details;
		}

		/// <summary>
		/// One engine is built once for the type and shared by every instance. Template names are
		/// looked up in the "Content" directory.
		/// </summary>
		static HtmlSessionDetailsGenerator() {
			ResolvePathTemplateManager templateManager = new ResolvePathTemplateManager(new[] { "Content" });
			TemplateServiceConfiguration config = new TemplateServiceConfiguration {
				TemplateManager = templateManager
			};
			_razorEngine = RazorEngineService.Create(config);
		}

		public byte[] Render() {
			DynamicViewBag viewBag = new DynamicViewBag();
			viewBag.AddValue("ShowPrintButton", ShowPrintButton);
			// The template is compiled on first use and cached under its name. The model type is
			// given as null.
			var renderedTemplate = _razorEngine.RunCompile("sessionDetails.cshtml", null, Details, viewBag);
			return Encoding.UTF8.GetBytes(renderedTemplate);
		}
	}
}
