/*
 * Declares a class whose only member is an empty public parameterless constructor.
 */
using Chime.ReportUtilities;
using Chime.FusionCharts;
using static Chime.ReportUtilities.ReportExtensions;
using Chime.Utils;
using DataLayer;
using DataLayer.Data;

namespace Chime.Reports
{
    public class DummyReport {
        public DummyReport() { }
    }
}
