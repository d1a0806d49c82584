/*
 * Carries the settings of one report run (report paths and objects, mode, export, mail and
 * signature options) together with one employee's data, and routes host callbacks through static
 * events. Because the events are static, a handler attached once serves every instance. Each
 * wrapper method returns false or null while no handler is attached, so callers can't tell a
 * missing handler from a refusal or an empty answer. The copy constructor lets the shared settings
 * be reused for each employee, and copies the employee fields only when asked.
 */
using System.Collections.Generic;
using DevExpress.XtraPrinting;

namespace Sage.PL.Reports
{
    public class ReportParams
    {
        /// <summary>
        /// Static and multicast: a handler stays attached for all instances until it is removed,
        /// and with several handlers a call returns only the last handler's value.
        /// </summary>
        public static event CheckPermissionsToSendEventHandler CheckingPermissionsToSendPersonalFiles;
        public static event CheckPermissionsToSendEventHandler CheckingPermissionsToHSYS;
        public static event GetEmployeeMailEventHandler GetEmployeeMail;
        public static event GetMailSecureParametersEventHandler GetMailSecureParameters;
        public static event GetAccessTokenEventHandler GetAccessToken;
        public static event SendPdfFileToPersonalFilesEventHandler SendPdfFileToPersonalFiles;
        public static event SendPdfFileToHSYSEventHandler SendPdfFileToHSYS;

        public List<string> FilesList { get; set; }
        public string[] TabNames { get; set; }
        public int[] EmployeeIDs { get; set; }
        public string EmployeeName { get; set; }
        public int EmployeeID { get; set; }
        public string ReportPath { get; set; }
        public string[] ReportPaths { get; set; }
        public XtraReportSymfonia XtraReport { get; set; }
        public XtraReportSymfonia[] XtraReports { get; set; }
        public int Mode { get; set; }
        public object ReportObject { get; set; }
        public object viewControlParametr { get; set; }
        public string FooterText { get; set; }
        public bool IsLicensed { get; set; }
        public bool IsCachedReportSource { get; set; }
        public string Nazwa_pliku_wynikowego { get; set; }
        public string ExportPath { get; set; }
        public string RaportName { get; set; }
        public List<PathsAndNames> PathsAndNamesDict { get; set; }
        public string[] FileIdentifiers { get; set; }
        public MailEmployeeParameters MailEmployeeParameters { get; set; }
        public MailSecureParameters MailSecureParameters { get; set; }
        public string MailAttachmentPath { get; set; }
        public EmailOptions EmailOptions { get; set; }
        public DigitalSignatureSettings DigitalSignatureSettings { get; set; }

        /// <summary>
        /// Collections start empty, and FooterText and ExportPath start as empty strings, so
        /// callers can enumerate or concatenate them without null checks; the report, mail and
        /// signature objects stay null until they are set.
        /// </summary>
        public ReportParams()
        {
            Mode = 0;
            FilesList = new List<string>();
            TabNames = new string[0];
            EmployeeIDs = new int[0];
            ReportPaths = new string[0];
            XtraReports = new XtraReportSymfonia[0];
            PathsAndNamesDict = new List<PathsAndNames>();
            FileIdentifiers = new string[0];
            FooterText = "";
            ExportPath = "";
        }

        /// <summary>
        /// Kopia parametrów raportu. copyEmployeeData = false: tylko ustawienia wspólne dla wszystkich pracowników
        /// (raport, tryb, licencja, eksport, poczta, podpis), dane pracownika ustawia wywołujący.
        /// </summary>
        public ReportParams(ReportParams source, bool copyEmployeeData)
            : this()
        {
            // Arrays and objects are shared by reference, so changing an element of ReportPaths or
            // FileIdentifiers through the copy also changes the source.
            ReportPath = source.ReportPath;
            ReportPaths = source.ReportPaths;
            XtraReport = source.XtraReport;
            XtraReports = source.XtraReports;
            Mode = source.Mode;
            FooterText = source.FooterText;
            IsLicensed = source.IsLicensed;
            IsCachedReportSource = source.IsCachedReportSource;
            Nazwa_pliku_wynikowego = source.Nazwa_pliku_wynikowego;
            ExportPath = source.ExportPath;
            RaportName = source.RaportName;
            FileIdentifiers = source.FileIdentifiers;
            MailSecureParameters = source.MailSecureParameters;
            EmailOptions = source.EmailOptions;
            DigitalSignatureSettings = source.DigitalSignatureSettings;
            // When false, these fields keep the defaults from this(), e.g. EmployeeID 0, an empty
            // FilesList and a null EmployeeName.
            if (copyEmployeeData)
            {
                // Only the two lists are rebuilt, so adding a file to one copy leaves the other
                // alone; a null list in the source throws ArgumentNullException here.
                FilesList = new List<string>(source.FilesList);
                TabNames = source.TabNames;
                EmployeeIDs = source.EmployeeIDs;
                EmployeeName = source.EmployeeName;
                EmployeeID = source.EmployeeID;
                ReportObject = source.ReportObject;
                viewControlParametr = source.viewControlParametr;
                PathsAndNamesDict = new List<PathsAndNames>(source.PathsAndNamesDict);
                MailEmployeeParameters = source.MailEmployeeParameters;
                MailAttachmentPath = source.MailAttachmentPath;
            }
        }

        public bool CheckPermissionsToSendPersonalFiles()
        {
            // The && stops before invoking, giving false, when no handler is attached.
            return CheckingPermissionsToSendPersonalFiles != null && CheckingPermissionsToSendPersonalFiles();
        }

        public bool CheckPermissionsToHSYS()
        {
            return CheckingPermissionsToHSYS != null && CheckingPermissionsToHSYS();
        }

        public MailEmployeeParameters GetEmployeeMailRP(int employeeID)
        {
            // Gives null when no handler is attached, the same as a handler that returns null.
            return GetEmployeeMail?.Invoke(employeeID);
        }

        public MailSecureParameters GetMailSecureParametersRP()
        {
            return GetMailSecureParameters?.Invoke();
        }

        public string GetAccessTokenRP(string tokenScope)
        {
            return GetAccessToken?.Invoke(tokenScope);
        }

        public bool SendPdfFileToPersonalFilesRP(string filePath, int employeeId, string raportName, bool isFileSigned)
        {
            // isFileSigned only passes through to the handler; the result is also false when no
            // handler is attached.
            return SendPdfFileToPersonalFiles != null && SendPdfFileToPersonalFiles(filePath, employeeId, raportName, isFileSigned);
        }

        public bool SendPdfFileToHSYSRP(string filePath, int employeeId, string fileIdentifier)
        {
            return SendPdfFileToHSYS != null && SendPdfFileToHSYS(filePath, employeeId, fileIdentifier);
        }
    }
}
