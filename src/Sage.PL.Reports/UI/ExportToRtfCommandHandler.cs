/*
 * Handles the print preview's ExportRtf command. The shown report is exported to RTF in memory,
 * loaded into a RichEditDocumentServer and saved in OpenXml format to the given path. The file is
 * then opened if requested.
 */
using System.Diagnostics;
using System.IO;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Preview;
using DevExpress.XtraRichEdit;
using System;

namespace Sage.PL.Reports.UI
{
	class ExportToRtfCommandHandler : DevExpress.XtraPrinting.ICommandHandler
	{
		public virtual void HandleCommand(DevExpress.XtraPrinting.PrintingSystemCommand command, object[] args, DevExpress.XtraPrinting.IPrintControl printControl, ref bool handled)
		{
			// For any other command, returns with handled left as the caller passed it.
			if (!CanHandleCommand(command, printControl))
				return;
			// handled is set to true at the end even when the control is not a DocumentViewer or
			// its source is not an XtraReportSymfonia; in those cases nothing is exported.
			DocumentViewer ctrl = printControl as DocumentViewer;
			if (ctrl != null)
			{
				XtraReportSymfonia report = ctrl.DocumentSource as XtraReportSymfonia;
				if (report != null)
				{
					string filePath = String.Empty;
					bool openAfterExported = true;
					// args[0] is the target path, and args[1], when it is a Boolean, is the
					// open-after-export flag. With fewer than two args, the path stays empty and
					// opening stays on.
					if (args.Length > 1)
					{
						filePath = args[0].ToString();
						if (args[1] is Boolean)
							openAfterExported = (Boolean)args[1];
					}
					using (MemoryStream stream = new MemoryStream())
					{
						report.PrintingSystem.ExportToRtf(stream);
						// Rewinds the stream so LoadDocument reads the RTF from its start.
						stream.Seek(0, SeekOrigin.Begin);
						using (RichEditDocumentServer server = new RichEditDocumentServer())
						{
							server.LoadDocument(stream, DocumentFormat.Rtf);
							server.SaveDocument(filePath, DocumentFormat.OpenXml);
							if (openAfterExported && File.Exists(filePath))
							{
								try
								{
									// If opening the file fails, its folder is opened instead; a
									// failure there is ignored.
									Process.Start(filePath);
								}
								catch
								{
									try
									{
										Process.Start(Path.GetDirectoryName(filePath));
									}
									catch
									{
									}
								}
							}
						}
					}
				}
			} handled = true;
		}

		public virtual bool CanHandleCommand(DevExpress.XtraPrinting.PrintingSystemCommand command, DevExpress.XtraPrinting.IPrintControl printControl)
		{
			return command == DevExpress.XtraPrinting.PrintingSystemCommand.ExportRtf;
		}
	}
}
