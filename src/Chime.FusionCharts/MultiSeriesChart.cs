using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using CsvHelper;
using Newtonsoft.Json;

namespace Chime.FusionCharts
{
	public class MultiSeriesChart : ChartBase
	{
		[DataMember(Name = "categories")]
		[JsonProperty(PropertyName = "categories")]
		public ChartCategory[] Categories { get; private set; }

		[DataMember(Name = "dataset")]
		[JsonProperty(PropertyName = "dataset")]
		public ChartDataSet[] Datasets { get; private set; }

		public MultiSeriesChart(ChartInfo chartInfo, IEnumerable<string> labels,
			Dictionary<string, List<string>> data) : base(chartInfo)
		{
			if (data == null) throw new ArgumentNullException("data");
			Categories = new[]
			{
				new ChartCategory(labels)
			};
			// One dataset per dictionary entry, in the dictionary's enumeration order; ToCsv
			// writes the columns in that same order.
			Datasets = data.Select(ds => new ChartDataSet(ds)).ToArray();
		}

		// is common for a given query to have several columns, to get several values with different categories/series...
		// well, needs to output seriesname, yaxis, link
		public MultiSeriesChart(ChartInfo chartInfo, IEnumerable<string> labels,
			Dictionary<string, List<Tuple<string, string>>> data) : base(chartInfo)
		{
			if (data == null) throw new ArgumentNullException("data");
			Categories = new[]
			{
				new ChartCategory(labels)
			};
			Datasets = data.Select(ds => new ChartDataSet(ds)).ToArray();
		}

		public override string ToCsv()
		{
			var writer = new StringWriter();
			var csv = new CsvWriter(writer);

			// Custom headings replace the default header row entirely; the data rows below are
			// written the same either way.
			if (CsvHeadings.Count > 0)
			{
				foreach (string field in CsvHeadings)
				{
					csv.WriteField(field);
				}
				csv.NextRecord();
			}
			else
			{
				csv.WriteField(LabelHeader);
				foreach (ChartDataSet ds in Datasets)
				{
					csv.WriteField(ds.SeriesName);
				}
				csv.NextRecord();
			}

			// this assumes category labels are same as dataset labels, but there's bound to be one or two places 
			// where that's set differently
			for (int i = 0; i < Categories[0].Labels.Length; i++)
			{
				csv.WriteField(Categories[0].Labels[i].Label);
				foreach (ChartDataSet ds in Datasets)
				{
					// A dataset with fewer points than there are labels gets empty cells for the
					// missing rows, and points past the last label are never written, so every row
					// has one cell per dataset.
					string value = i >= 0 && i < ds.Data.Length
						? ds.Data[i].Value
						: string.Empty;
					csv.WriteField(value);
				}
				csv.NextRecord();
			}

			return writer.ToString();
		}
	}
	
	public class MultiSeriesDupLabelDataSet
	{
		public bool taken = false;
		public string label;
		public string value;
		public string link;
		public string displayValue;
		public string toolText;
		public string color;
	}

}
