/*
 * Holds a report with its data source and a list of export format objects; ExportFormats starts as
 * an empty list, not null.
 */
using System;
using System.Collections.Generic;

namespace Sage.PL.Reports
{
    public class ReportObjects
    {
        private List<Object> formats = new List<object>();

        public XtraReportSymfonia Report { get; set; }
        public object ReportDataSource { get; set; }
        public List<Object> ExportFormats { get { return formats; } set { formats = value; } }
    }
}
