/*
 * Handles the designer's open-file command by asking for a .repx file, compiling it through
 * ReportCompiler and opening the compiled report in the designer. The chosen path reaches the
 * compiler through ReportOpeningLocation.Path, and the results are kept in the static
 * DynamicCompiledReport.
 */
using System;
using System.Collections.Generic;
using DevExpress.XtraEditors;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.UserDesigner;
using DevExpress.XtraReports.Native.Data;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;

namespace Sage.PL.Reports
{
    public class OpenReportCommandHandler : ICommandHandler
    {
        XRDesignForm form;
        public OpenReportCommandHandler(XRDesignForm form)
        {
            this.form = form;
        }

        /// <summary>
        /// Ignores command and args and relies on CanHandleCommand having accepted only OpenFile.
        /// </summary>
        public void HandleCommand(ReportCommand command, object[] args)
        {
            Open();
        }

        /// <summary>
        /// For any command other than OpenFile, useNextHandler becomes true and false is returned,
        /// which passes the command on to the next handler.
        /// </summary>
        public bool CanHandleCommand(ReportCommand command, ref bool useNextHandler)
        {
            useNextHandler = !(command == ReportCommand.OpenFile);
            return !useNextHandler;
        }


        void Open()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.DefaultExt = "repx";
            ofd.Filter = "Plik raportu(*repx)|*.repx";
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                // CompileReportCode reads this path when startCompilation is true, so it must be
                // set before the call.
                ReportOpeningLocation.Path = ofd.FileName;
                ReportCompiler rc = new ReportCompiler();
                try
                {
                    ReportObjects ro = rc.CompileReportCode(true, false, null, null, null, null);
                    DynamicCompiledReport.CompiledReport = ro.Report;

                    if (ro.ReportDataSource != null)
                    {
                        var instance = ro.ReportDataSource.GetType();
                        // The designer gets an empty List<T> of the data source type, so the field
                        // list shows T's members without real data; the instance itself is kept in
                        // CompiledDataSource.
                        Type tGenericList = typeof(List<>).MakeGenericType(instance);
                        DynamicCompiledReport.CompiledReport.DataSource = Activator.CreateInstance(tGenericList);
                        DynamicCompiledReport.CompiledDataSource = ro.ReportDataSource;
                    }
                    form.DesignMdiController.OpenReport(DynamicCompiledReport.CompiledReport);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Bład otwarcia pliku\n" + ex.Message);
                }                
            }
            ofd.Dispose();
        }
    }
}
