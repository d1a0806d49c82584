/*
 * Deletes the temporary .repx copies written by ReportCompiler, and does so when the handler is
 * constructed. As a command handler it accepts every command and does nothing with it.
 */
using System;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.UserDesigner;
using DevExpress.XtraReports.Native;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.IO;

namespace Sage.PL.Reports
{
    public class FormClosingCommandHandler : ICommandHandler
    {
        public FormClosingCommandHandler()
        {
            try
            {
                // When Path is null no file is deleted, but the list is still cleared.
                if (RepxTemp.Path != null)
                {
                    foreach (var temp in RepxTemp.AllTemps)
                    {
                        // Rebuilds the same path ReportCompiler used: temp folder, backslash,
                        // GUID, .repx.
                        System.IO.File.Delete(RepxTemp.Path + "\\" + temp + ".repx");
                    }
                }
                // If a delete throws, the loop stops and the catch skips this clearing, so the
                // names remain in the list.
                RepxTemp.AllTemps.Clear();
            }
            catch (Exception)
            {
                
            }
        }


        public bool CanHandleCommand(ReportCommand command, ref bool useNextHandler)
        {
            return true;
        }

        public void HandleCommand(ReportCommand command, object[] args)
        {
        }
    }
}
