/*
 * Builds a multi-series chart whose category labels may repeat, serialized as one category list
 * and several datasets. One constructor spreads repeated labels across series so each copy keeps
 * its position, and the other turns labelled value pairs into exactly two series. Both
 * constructors check labels against data first, mark input items taken as they are used, and turn
 * a null heading list into an empty one. ToCsv then writes a header and one row per category
 * label.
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
    public class MultiSeriesDupLabelChart : ChartBase
    {
        /// <summary>
        /// Both constructors fill this with a single category built from the given labels.
        /// </summary>
        [DataMember(Name = "categories"), JsonProperty("categories")]
        public ChartCategory[] Categories { get; private set; }

        /// <summary>
        /// One entry per series, each holding one value per label position.
        /// </summary>
        [DataMember(Name = "dataset"), JsonProperty("dataset")]
        public ChartDataSet[] Datasets { get; private set; }

        public MultiSeriesDupLabelChart(ChartInfo chartInfo,
                                        IEnumerable<string> labels, 
                                        List<MultiSeriesDupLabelDataSet> data,
                                        List<string> csvHeadings = null)
            : base(chartInfo)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            // The labels are materialized once, so the same list feeds validation, the category
            // and the slot count.
            var labs = labels.ToList();
            // Only positions where both lists have an item are compared, so a length mismatch
            // alone does not throw here.
            if (!ValidateLabelsAndData(labs, data.Select(d => d.label).ToList()))
            {
                throw new ArgumentException("labels don't match the first items of data");
            }
            Categories = new[]
                {
                    new ChartCategory(labs)
                };
            var datasetValues = data.ToArray();

            // get data sets
            var groups = datasetValues.GroupBy(tuple => tuple.label).ToArray();

            // Count series
            var seriesCount = groups.Max(group => group.Count());

            var dataSets = new ChartDataSet[seriesCount];

            // Count total labels
            var labelsCount = labs.Count;

            // For labels A, A, B and data A1, A2, B1: series 0 gets A1, empty, B1 and series 1
            // gets empty, A2, empty, so the k-th copy of a label lands in series k.
            foreach (var i in Enumerable.Range(0, seriesCount))
            {
                var dataValues = new ChartDataSetValue[labelsCount];

                foreach (var group in groups)
                {
                    // The taken flag is the only state carried between series passes; it makes
                    // each pass pick the next unused entry of the group.
                    var datasetValue = group.FirstOrDefault(a => !a.taken);
                    var indexToChange = -1;
                    if (datasetValue != null)
                        indexToChange = Array.IndexOf(datasetValues, datasetValue);
                    // The loop below assumes a group's entries sit next to each other in data, and
                    // uses their positions in data as slot indices in the label-length array.
                    var firstIndex = Array.IndexOf(datasetValues, group.FirstOrDefault());
                    var groupCount = group.Count();

                    foreach (var j in Enumerable.Range(firstIndex, groupCount))
                    {
                        if (j == indexToChange)
                        {
                            // toggle taken
                            dataValues[indexToChange] =
                                new ChartDataSetValue(datasetValue.value, datasetValue.link,
                                    datasetValue.displayValue, datasetValue.toolText,
                                    datasetValue.color);
                            datasetValue.taken = true;
                        }
                        else
                        {
                            // just take until index changes
                            dataValues[j] = new ChartDataSetValue("", "", null, null, null);
                        }
                    }
                }

                dataSets[i] = new ChartDataSet(dataValues);
            }

            Datasets = dataSets;
            // An empty list makes ToCsv build its own header from series names.
            if (csvHeadings == null)
                CsvHeadings = new List<string>();
            else
            {
                CsvHeadings = csvHeadings;
            }
        }


        /// <summary>
        /// Each tuple's first item becomes series 0 and its second becomes series 1, read by label
        /// position.
        /// </summary>
        public MultiSeriesDupLabelChart(ChartInfo chartInfo, 
                                        IEnumerable<string> labels, 
                                        List<Tuple<MultiSeriesDupLabelDataSet, 
                                        MultiSeriesDupLabelDataSet>> data, 
                                        List<string> csvHeadings = null)
            : base(chartInfo)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            var labs = labels.ToList();
            // Both items of each tuple must carry the label at the same position.
            if(!ValidateLabelsAndData(labs, data))
            {
                throw new ArgumentException("labels don't match the first items of data");
            }
            Categories = new[]
                {
                    new ChartCategory(labs)
                };
            var labelsCount = labs.Count;
            var dataSets = new ChartDataSet[2];
            var dataArray = data.ToArray();
            var productionDataValues = new ChartDataSetValue[labelsCount];
            var backlogDataValues = new ChartDataSetValue[labelsCount];
            // Data is read by index up to the label count, so it needs at least as many tuples as
            // there are labels.
            foreach (var i in Enumerable.Range(0, labelsCount))
            {
                var tuple = dataArray[i];
                productionDataValues[i] = new ChartDataSetValue(tuple.Item1.value,
                    tuple.Item1.link,
                    tuple.Item1.displayValue,
                    tuple.Item1.toolText,
                    tuple.Item1.color);
                tuple.Item1.taken = true;

                backlogDataValues[i] = new ChartDataSetValue(tuple.Item2.value,
                    tuple.Item2.link,
                    tuple.Item2.displayValue,
                    tuple.Item2.toolText,
                    tuple.Item2.color);
                tuple.Item2.taken = true;
            }
            dataSets[0] = new ChartDataSet(productionDataValues);
            dataSets[1] = new ChartDataSet(backlogDataValues);
            Datasets = dataSets;
            if (csvHeadings == null)
                CsvHeadings = new List<string>();
            else
            {
                CsvHeadings = csvHeadings;
            }
        }

        /// <summary>
        /// Stops at the end of the shorter list and fails on the first label that differs.
        /// </summary>
        private bool ValidateLabelsAndData(List<string> labels, List<string> data)
        {
            // make sure that the operation numbers match
            using (IEnumerator<string> dataEnumerator = data.GetEnumerator())
            using (IEnumerator<string> labelEnumerator = labels.GetEnumerator())
            {
                while (labelEnumerator.MoveNext() && dataEnumerator.MoveNext())
                {
                    if (!labelEnumerator.Current.Equals(dataEnumerator.Current))
                        return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Same pairwise check, but both items of each tuple must match the label.
        /// </summary>
        private bool ValidateLabelsAndData(List<string> labels, 
                                            List<Tuple<MultiSeriesDupLabelDataSet, MultiSeriesDupLabelDataSet>> data)
        {
            // make sure that the operation numbers match
            using (IEnumerator<Tuple<MultiSeriesDupLabelDataSet, MultiSeriesDupLabelDataSet>> dataEnumerator = data.GetEnumerator())
            using (IEnumerator<string> labelEnumerator = labels.GetEnumerator())
            {
                while (labelEnumerator.MoveNext() && dataEnumerator.MoveNext())
                {
                    if (!labelEnumerator.Current.Equals(dataEnumerator.Current.Item1.label) ||
                        !labelEnumerator.Current.Equals(dataEnumerator.Current.Item2.label))
                        return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Writes one header record, then one record per category label, and returns the text as
        /// one string.
        /// </summary>
        public override string ToCsv()
        {
            var builder = new StringWriter();
            var writer = new CsvWriter(builder);


            // Given headings replace the generated header completely.
            if (CsvHeadings.Count > 0)
            {
                foreach (var heading in CsvHeadings)
                {
                    writer.WriteField(heading);
                }
                writer.NextRecord();
            }
            else
            {
                // Write header
                writer.WriteField(string.Empty);
                // The generated header leaves the label column blank and names each series after
                // it.
                foreach (var dataset in Datasets)
                {
                    writer.WriteField(dataset.SeriesName);
                }
                writer.NextRecord();
            }


            // Write lines
            for (var i = 0; i < Categories[0].Labels.Length; i++)
            {
                var lab = Categories[0].Labels[i].Label;
                writer.WriteField(lab);

                
                // Each row holds the label, the first series' display value and value, then the
                // second series' value or an empty cell.
                var measured = Datasets[0].Data[i].DisplayValue;
                writer.WriteField(measured);
                var capacity = Datasets[0].Data[i].Value;
                writer.WriteField(capacity);
                if (Datasets.Length > 1)
                {
                    var backlog = Datasets[1].Data[i].Value;
                    writer.WriteField(backlog);
                }
                else
                {
                    writer.WriteField(string.Empty);
                }
                writer.NextRecord();
            }
            return builder.ToString();
        }
    }
}
