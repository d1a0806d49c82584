/*
 * Report type that adds two free-form properties and can be built from another report by taking
 * over its name, display name, scripts, script references, bands, data source and tag.
 */
using DevExpress.XtraReports.UI;

namespace Sage.PL.Reports
{
    public class XtraReportSymfonia : XtraReport
    {
        public object ViewControlParametr { get; set; }
        public string Footer { get; set; }

        public XtraReportSymfonia()
        {
        }

        public XtraReportSymfonia(XtraReport report)
            : this()
        {
            Name = report.Name;
            DisplayName = report.DisplayName;
            ScriptsSource = report.ScriptsSource;
            ScriptReferences = report.ScriptReferences;
            Bands.AddRange(report.Bands);
            DataSource = report.DataSource;
            Tag = report.Tag;
        }
    }
}
