/*
 * Holds the parameters for one report run behind IParmetrsReport. The constructor fills in
 * defaults so that both lists exist and the export path and footer are empty strings rather than
 * null.
 */
using System.Collections.Generic;
using Sage.PL.Reports.Interfaces;

namespace Sage.PL.Reports
{
    public class ParametersReport : IParmetrsReport
    {
        public string ReportPath { get; set; }
        public object daneraportu { get; set; }
        public int EmployeeID { get; set; }
        public List<int> m_arrEmployeeIDs { get; set; }
        public bool m_bAddToPersonalFiles { get; set; }
        public bool m_bTabbedPreview { get; set; }
        public bool m_bIsPersonalFilesAllowed { get; set; }
        public bool m_bIsHsysAllowed { get; set; }
        public int Mode { get; set; }
        public string m_strFormTitle { get; set; }
        public string m_strRaportName { get; set; }
        public List<string> m_arrZaklad { get; set; }
        public string m_strExportFilePath { get; set; }
        public string m_strFooter { get; set; }
        public object viewControlParametr { get; set; }

        /// <summary>
        /// ReportPath, daneraportu, m_strFormTitle and m_strRaportName stay null; every other
        /// member gets an explicit default here.
        /// </summary>
        public ParametersReport()
        {
            Mode = 0;
            m_bAddToPersonalFiles = false;
            EmployeeID = 0;
            m_arrEmployeeIDs = new List<int>();
            m_arrZaklad = new List<string>();
            // m_arrZaklad always starts with this one entry, so it is never empty right after
            // construction.
            m_arrZaklad.Add("Zestawienie"); // pojedynczy wydruk;
            m_bIsPersonalFilesAllowed = false;
            m_bIsHsysAllowed = false;
            m_bTabbedPreview = false;
            m_strExportFilePath = "";
            m_strFooter = "";
            viewControlParametr = null;
        }
    }
}
