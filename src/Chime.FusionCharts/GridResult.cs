/*
 * Builds tabular report results and writes them as CSV, with a GridLabel describing each column.
 * GridResult.ToCsv keeps only the labels that are visible, not hidden and have heading text. It
 * then writes each row by looking up every column's field on the data object, either through
 * IWeirdReportKludge.GetValue or through reflection on a public property. Lookups that fail are
 * logged and produce empty cells.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CsvHelper;
using log4net;

namespace Chime.FusionCharts
{
	public class GridLabel
	{
		public string text { get; private set; }
		public string field { get; private set; }
		public bool visible { get; private set; }
		public string style { get; private set; }
		public bool right { get; private set; }
		public bool hidden { get; private set; }

		public GridLabel(string text, string field, string style = null, bool visible = true, bool right = false, bool hidden = false)
		{
			this.right = right;
			this.hidden = hidden;
			this.text = text;
			this.field = field;
			this.visible = visible;
			this.style = style;
		}

		public GridLabel(string text, string field) : this(text, field, null)
		{
		}

		public GridLabel(string text, string field, bool visible) : this(text, field, null, visible)
		{
		}

		public GridLabel Copy()
		{
			return new GridLabel(text, field, style, visible, right, hidden);
		}

		/// <summary>
		/// When both hidden and isCsv are left out, the copy keeps the current hidden flag. If
		/// isCsv is true and hidden is not given, the copy is hidden, so it is left out of
		/// GridResult.ToCsv. The right flag is always carried over.
		/// </summary>
		public GridLabel CopyWith(string newText = null, string newField = null, string style = null,
			bool? newVisible = null, bool? hidden = null, bool isCsv = false)
		{
			return new GridLabel(newText ?? text, newField ?? field, style ?? this.style, newVisible ?? visible, right, hidden ?? (isCsv || this.hidden));
		}
	}

	public class GridResult : ChartBase
	{
		private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		public GridResult(ChartInfo chartInfo) : base(chartInfo)
		{
		}

		public bool success { get; set; }
		public int total { get; set; }
		public IEnumerable<object> data { get; set; }
		public List<GridLabel> labels { get; set; }

		public override string ToCsv()
		{
			var writer = new StringWriter();
			var csv = new CsvWriter(writer);

			// A column is written only if it is visible, not hidden and has heading text. The
			// heading row below is written even when no column qualifies.
			var columns = labels.Where(l => l.visible && !l.hidden && !string.IsNullOrEmpty(l.text)).ToList();
			foreach (var l in columns)
			{
				csv.WriteField(l.text);
			}
			csv.NextRecord();

			foreach (var d in data)
			{
				foreach (var l in columns)
				{
					var lf = l.field;
					// Starts as an empty cell, so a missing property or an ambiguous match still
					// writes an empty field and keeps the columns aligned.
					object value = string.Empty;
					try
					{
						var kludge = d as IWeirdReportKludge;
						if (kludge != null)
						{
							value = kludge.GetValue(lf);
						}
						else
						{
							// A property name found on more than one level of the type's hierarchy
							// makes this lookup throw AmbiguousMatchException, which is caught
							// below.
							var p = d.GetType().GetProperty(lf);
							if (p != null)
							{
								value = p.GetValue(d);
							}
							else
							{
								Log.Error(lf);
							}
						}
					}
					catch (AmbiguousMatchException e)
					{
						// when a common used field like NO_COMMENTS is also something from the query
						Log.Error("Exception in " + e.TargetSite.Name, e);
					}

					// Non-null values are written as they are and handled by CsvWriter; a null
					// value becomes an empty field.
					if (value != null)
						csv.WriteField(value);
					else
						csv.WriteField(string.Empty);
				}
				csv.NextRecord();
			}
			return writer.ToString();
		}
	}
}
