/*
 * Models the data and options of FusionCharts charts as objects whose JsonProperty names become
 * the JSON keys, and turns a single-series chart into CSV text. ChartInfo holds the top-level
 * options and is required by ChartBase, which every chart type extends along with its trend lines
 * and CSV settings. Chart pairs that info with a flat array of label/value points, while
 * ChartCategory, ChartDataSet and ChartDataSetValue make up the category and series parts of
 * multi-series charts. ChartBase sets CsvHeadings to an empty list in its constructor, so each
 * ToCsv can read its Count without a null check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using CsvHelper;
using Newtonsoft.Json;

namespace Chime.FusionCharts
{
	/// <summary>
	/// One entry in a category axis; X is never set by ChartCategory, so it stays null unless a
	/// caller assigns it.
	/// </summary>
	public class CategoryLabel
	{
		public CategoryLabel(string label)
		{
			Label = label;
		}

		[DataMember(Name = "label")]
		[JsonProperty(PropertyName = "label")]
		public string Label { get; set; }

		[DataMember(Name = "x")]
		[JsonProperty(PropertyName = "x")]
		public string X { get; set; }
	}

	public class Chart : ChartBase
	{
		[DataMember(Name = "data")]
		[JsonProperty(PropertyName = "data")]
		public ChartData[] ChartData { get; private set; }

		public Chart(ChartInfo chartInfo, ChartData[] data) : base(chartInfo)
		{
			if (data == null) throw new ArgumentNullException("data");

			ChartData = data;
		}

		/// <summary>
		/// Writes an optional heading row, then one two-column row per point; Link and Color are
		/// not written. For example, CsvHeadings ["Day","Count"] and a single point ("Mon","5")
		/// give the rows "Day,Count" and "Mon,5".
		/// </summary>
		public override string ToCsv()
		{
			var writer = new StringWriter();
			var csv = new CsvWriter(writer);

			// The heading row is written only when headings were supplied; with an empty list the
			// CSV starts with the first data row.
			if (CsvHeadings.Count > 0)
			{
				foreach (string field in CsvHeadings)
				{
					csv.WriteField(field);
				}
				csv.NextRecord();
			}

			foreach (ChartData item in ChartData)
			{
				csv.WriteField(item.Label);
				csv.WriteField(item.Value);
				csv.NextRecord();
			}

			return writer.ToString();
		}
	}

	/// <summary>
	/// Holds what every chart type shares: the required ChartInfo, optional trend lines, and the
	/// settings the ToCsv overrides read.
	/// </summary>
	public abstract class ChartBase
	{
		public abstract string ToCsv();

		[DataMember(Name = "chart")]
		[JsonProperty(PropertyName = "chart")]
		public ChartInfo ChartInfo { get; private set; }

		[DataMember(Name = "trendlines")]
		[JsonProperty(PropertyName = "trendlines")]
		public TrendLines[] TrendLines { get; set; }

		[DataMember(Name = "vtrendlines")]
		[JsonProperty(PropertyName = "vtrendlines")]
		public VTrendLines[] VTrendLines { get; set; }

		/// <summary>
		/// Optional CSV heading row; the constructor sets it to an empty list, which the ToCsv
		/// overrides treat as having no custom headings.
		/// </summary>
		public List<string> CsvHeadings { get; set; }

		/// <summary>
		/// Text for the first heading cell, written by MultiSeriesChart.ToCsv when CsvHeadings is
		/// empty; it defaults to the empty string.
		/// </summary>
		public string LabelHeader { get; set; }

		public bool LeaveLabelsAlone { get; set; }

		protected ChartBase(ChartInfo chartInfo)
		{
			if (chartInfo == null) throw new ArgumentNullException("chartInfo");
			ChartInfo = chartInfo;
			CsvHeadings = new List<string>();
			LabelHeader = string.Empty;
		}

		/// <summary>
		/// Adds lines to one group, creating that group on first use, so every call appends to
		/// TrendLines[0] whether there is one line or many.
		/// </summary>
		public void AddTrendLine(TrendLine line)
		{
			if (line == null) throw new ArgumentNullException(nameof(line));
			if (TrendLines == null)
			{
				TrendLines = new[] { new TrendLines() };
			}
			TrendLines[0].Lines.Add(line);
		}
	}

	public class ChartCategory
	{
		/// <summary>
		/// Wraps each label string in a CategoryLabel, in the order given; an empty sequence gives
		/// an empty category array.
		/// </summary>
		public ChartCategory(IEnumerable<string> labels)
		{
			if (labels == null) throw new ArgumentNullException("labels");
			Labels = labels.Select(l => new CategoryLabel(l)).ToArray();
		}

		[DataMember(Name = "category")]
		[JsonProperty(PropertyName = "category")]
		public CategoryLabel[] Labels { get; set; }
	}

	public class ChartData
	{
		[DataMember(Name = "label")]
		[JsonProperty(PropertyName = "label")]
		public string Label { get; private set; }

		[DataMember(Name = "value")]
		[JsonProperty(PropertyName = "value")]
		public string Value { get; private set; }

		[DataMember(Name = "link")]
		[JsonProperty(PropertyName = "link")]
		public string Link { get; private set; }

		[JsonProperty("color")]
		public string Color { get; set; }

		/// <summary>
		/// A point whose link is null or empty gets "#" instead, so Link is never null or empty
		/// after construction.
		/// </summary>
		public ChartData(string label, string value, string link = "")
		{
			Label = label;
			Value = value;
			Link = !string.IsNullOrEmpty(link) ? link : "#";
		}
	}

	public class ChartDataSet
	{
		/// <summary>
		/// Builds a series from one dictionary entry: the key becomes the series name and each
		/// string becomes a value with no link, in list order.
		/// </summary>
		public ChartDataSet(KeyValuePair<string, List<string>> ds)
		{
			SeriesName = ds.Key;
			Data = ds.Value.Select(d => new ChartDataSetValue(d)).ToArray();
		}

		/// <summary>
		/// In each tuple, Item1 is the value and Item2 is the link, so ("12", "") becomes value
		/// "12" with its link set to null.
		/// </summary>
		public ChartDataSet(KeyValuePair<string, List<Tuple<string, string>>> ds)
		{
			SeriesName = ds.Key;
			Data = ds.Value.Select(d => new ChartDataSetValue(d.Item1, d.Item2)).ToArray();
		}

		/// <summary>
		/// This form does not set SeriesName, so it stays null unless assigned later.
		/// </summary>
		public ChartDataSet(ChartDataSetValue[] data)
		{
			Data = data;
		}

		[DataMember(Name = "seriesname")]
		[JsonProperty(PropertyName = "seriesname")]
		public string SeriesName { get; set; }

		[DataMember(Name = "drawLine")]
		[JsonProperty(PropertyName = "drawLine")]
		public int DrawLine { get; set; } = 1;

		[DataMember(Name = "parentyaxis")]
		[JsonProperty(PropertyName = "parentyaxis")]
		public string ParentYAxis { get; set; }

		[DataMember(Name = "renderas")]
		[JsonProperty(PropertyName = "renderas")]
		public string RenderAs { get; set; }

		[DataMember(Name = "data")]
		[JsonProperty(PropertyName = "data")]
		public ChartDataSetValue[] Data { get; set; }
	}

	public class ChartDataSetValue
	{
		/// <summary>
		/// Unlike ChartData, which uses "#", an empty link or color is stored as null. DisplayValue
		/// and ToolText are stored exactly as passed.
		/// </summary>
		public ChartDataSetValue(string value, string link = "", string displayValue = null, string toolText = null,
			string color = null)
		{
			Value = value;
			Link = !string.IsNullOrEmpty(link) ? link : null;
			DisplayValue = displayValue;
			ToolText = toolText;
			Color = !string.IsNullOrEmpty(color) ? color : null;
		}

		[DataMember(Name = "value")]
		[JsonProperty(PropertyName = "value")]
		public string Value { get; set; }

		[DataMember(Name = "link")]
		[JsonProperty(PropertyName = "link")]
		public string Link { get; private set; }

		[DataMember(Name = "displayvalue")]
		[JsonProperty(PropertyName = "displayvalue")]
		public string DisplayValue { get; set; }

		[DataMember(Name = "x")]
		[JsonProperty(PropertyName = "x")]
		public string X { get; set; }

		[DataMember(Name = "y")]
		[JsonProperty(PropertyName = "y")]
		public string Y { get; set; }

		[DataMember(Name = "tooltext")]
		[JsonProperty(PropertyName = "tooltext")]
		public string ToolText { get; set; }

		[DataMember(Name = "color")]
		[JsonProperty(PropertyName = "color")]
		public string Color { get; set; }
	}

	/// <summary>
	/// Top-level chart options. The float axis limits and the int options that the constructor
	/// leaves alone start at 0.
	/// </summary>
	public class ChartInfo
	{
		[DataMember(Name = "caption")]
		[JsonProperty(PropertyName = "caption")]
		public string Caption { get; private set; }

		[DataMember(Name = "slantLabels")]
		[JsonProperty(PropertyName = "slantLabels")]
		public int SlantLabels { get; set; }

		[DataMember(Name = "rotateLabels")]
		[JsonProperty(PropertyName = "rotateLabels")]
		public int RotateLabels { get; set; }

		[DataMember(Name = "animation")]
		[JsonProperty(PropertyName = "animation")]
		public int Animate { get; private set; }

		[DataMember(Name = "xAxisName")]
		[JsonProperty(PropertyName = "xAxisName")]
		public string XAxisName { get; private set; }

		[DataMember(Name = "yAxisName")]
		[JsonProperty(PropertyName = "yAxisName")]
		public string YAxisName { get; private set; }

		[DataMember(Name = "PYAxisName")]
		[JsonProperty(PropertyName = "PYAxisName")]
		public string PYAxisName { get; set; }

		[DataMember(Name = "SYAxisName")]
		[JsonProperty(PropertyName = "SYAxisName")]
		public string SYAxisName { get; set; }

		[DataMember(Name = "decimals")]
		[JsonProperty(PropertyName = "decimals")]
		public int Decimals { get; set; }

		[DataMember(Name = "sdecimals")]
		[JsonProperty(PropertyName = "sdecimals")]
		public int SDecimals { get; set; }

		[DataMember(Name = "numberScaleValue")]
		[JsonProperty(PropertyName = "numberScaleValue")]
		public string NumberScaleValue { get; set; }

		[DataMember(Name = "snumberscalevalue")]
		[JsonProperty(PropertyName = "snumberscalevalue")]
		public string SNumberScaleValue { get; set; }

		[DataMember(Name = "numberScaleUnit")]
		[JsonProperty(PropertyName = "numberScaleUnit")]
		public string NumberScaleUnit { get; set; }

		[DataMember(Name = "snumberscaleunit")]
		[JsonProperty(PropertyName = "snumberscaleunit")]
		public string SNumberScaleUnit { get; set; }

		[DataMember(Name = "scalerecursively")]
		[JsonProperty(PropertyName = "scalerecursively")]
		public int ScaleRecursively { get; set; }

		[DataMember(Name = "sscalerecursively")]
		[JsonProperty(PropertyName = "sscalerecursively")]
		public int SScaleRecursively { get; set; }

		[DataMember(Name = "defaultNumberScale")]
		[JsonProperty(PropertyName = "defaultNumberScale")]
		public string DefaultNumberScale { get; set; }

		[DataMember(Name = "sdefaultnumberscale")]
		[JsonProperty(PropertyName = "sdefaultnumberscale")]
		public string SDefaultNumberScale { get; set; }

		[DataMember(Name = "exportEnabled")]
		[JsonProperty(PropertyName = "exportEnabled")]
		public int ExportEnabled { get; set; }

		[DataMember(Name = "exportAtClientSide")]
		[JsonProperty(PropertyName = "exportAtClientSide")]
		public int ExportAtClientSide { get; set; }

		[DataMember(Name = "exportFileName")]
		[JsonProperty(PropertyName = "exportFileName")]
		public string ExportFileName { get; set; }

		[DataMember(Name = "numbersuffix")]
		[JsonProperty(PropertyName = "numbersuffix")]
		public string NumberSuffix { get; set; }

		[DataMember(Name = "snumbersuffix")]
		[JsonProperty(PropertyName = "snumbersuffix")]
		public string SNumberSuffix { get; set; }

		[DataMember(Name = "yAxisMaxValue")]
		[JsonProperty(PropertyName = "yAxisMaxValue")]
		public float YAxisMaxValue { get; set; }

		[DataMember(Name = "yAxisMinValue")]
		[JsonProperty(PropertyName = "yAxisMinValue")]
		public float YAxisMinValue { get; set; }

		[DataMember(Name = "xAxisMaxValue")]
		[JsonProperty(PropertyName = "xAxisMaxValue")]
		public float XAxisMaxValue { get; set; }

		[DataMember(Name = "xAxisMinValue")]
		[JsonProperty(PropertyName = "xAxisMinValue")]
		public float XAxisMinValue { get; set; }

		[DataMember(Name = "adjustDiv")]
		[JsonProperty(PropertyName = "adjustDiv")]
		public int AdjustDiv { get; set; }

		[DataMember(Name = "numDivLines")]
		[JsonProperty(PropertyName = "numDivLines")]
		public int NumDivLines { get; set; }

		[DataMember(Name = "pyaxismaxvalue")]
		[JsonProperty(PropertyName = "pyaxismaxvalue")]
		public float PYAxisMaxValue { get; set; }

		[DataMember(Name = "syaxismaxvalue")]
		[JsonProperty(PropertyName = "syaxismaxvalue")]
		public float SYAxisMaxValue { get; set; }

		[DataMember(Name = "pyaxisminvalue")]
		[JsonProperty(PropertyName = "pyaxisminvalue")]
		public float PYAxisMinValue { get; set; }

		[DataMember(Name = "syaxisminvalue")]
		[JsonProperty(PropertyName = "syaxisminvalue")]
		public float SYAxisMinValue { get; set; }

		[DataMember(Name = "legendPosition")]
		[JsonProperty(PropertyName = "legendPosition")]
		public string LegendPosition { get; set; }

		[DataMember(Name = "formatNumberScale")]
		[JsonProperty(PropertyName = "formatNumberScale")]
		public int FormatNumberScale { get; set; }

		/// <summary>
		/// Sets the defaults that the factory methods below build on: rotated labels, animation,
		/// two decimals, client-side export and a bottom legend. The export file name adds the
		/// caption to a fixed prefix, so caption "Sales" gives "Chime Sales".
		/// </summary>
		public ChartInfo(string caption, string xAxisCaption = "", string yAxisCaption = "", int slant = 1)
		{
			Caption = caption;
			SlantLabels = slant;
			RotateLabels = 1;
			Animate = 1;

			XAxisName = xAxisCaption;
			YAxisName = yAxisCaption;

			Decimals = 2;

			ExportEnabled = 1;
			ExportAtClientSide = 1;
			ExportFileName = "Chime " + caption;
			LegendPosition = "BOTTOM";
		}

		/// <summary>
		/// Builds the default info and turns on number scaling, taking the scale, its values and
		/// its unit from ChartConstants and scaling recursively.
		/// </summary>
		public static ChartInfo TimeScaled(string title)
		{
			return new ChartInfo(title)
			{
				FormatNumberScale = 1,
				DefaultNumberScale = ChartConstants.TimeNumberScale,
				NumberScaleValue = ChartConstants.TimeNumberScaleValue,
				NumberScaleUnit = ChartConstants.TimeNumberScaleUnit,
				ScaleRecursively = 1
			};
		}

		/// <summary>
		/// Builds the default info with zero decimals, for whole-number values.
		/// </summary>
		public static ChartInfo IntData(string title)
		{
			return new ChartInfo(title) {Decimals = 0};
		}

		/// <summary>
		/// Builds the default info with a y-axis maximum of 100 and a "%" suffix; Decimals stays at
		/// the constructor's 2.
		/// </summary>
		public static ChartInfo PercentageData(string title)
		{
			return new ChartInfo(title) {Decimals = 2, YAxisMaxValue = 100, NumberSuffix = "%"};
		}
	}
}
