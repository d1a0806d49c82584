/*
 * Prepares an email with report files for one employee through a desktop mail client.
 * SendMailWithLocalClient reads an appSettings switch and passes the work either to Outlook
 * automation or to the MAPI path of the EmailSender base. Outlook automation opens a filled-in
 * message window. Subject and body come from MailSecureParameters: the Outlook path always uses
 * them, and the MAPI path uses them only when secured mail is allowed. On failure, the MAPI path
 * lets the user retry, and it can set ReportKit.BreakSendingEmails so that a caller looping over
 * employees can stop.
 */
using System.Configuration;
using System.IO;
using System.Runtime.InteropServices;
using DevExpress.XtraEditors;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Export;
using Sage.PL.Reports;
using System;
using System.Windows.Forms;

namespace Sage.PL.Reports.UI
{
	class EmailHelper : EmailSender
	{
		public EmailHelper(Control control) : base(control)
		{
		}

		/// <summary>
		/// Reads the UseOutlookInsteadMapi appSettings key; a missing, blank or unparsable value
		/// gives false, so MAPI is the default. bool.TryParse ignores case and surrounding spaces,
		/// so " True " gives true, while "1" or "yes" give false.
		/// </summary>
		protected bool UseOutlookInsteadMapi()
		{
			string UseOutlookFromConfig = ConfigurationManager.AppSettings["UseOutlookInsteadMapi"];
			if (string.IsNullOrWhiteSpace(UseOutlookFromConfig))
			{
				return false;
			}

			bool result;
			if (bool.TryParse(UseOutlookFromConfig, out result))
			{
				return result;
			}

			return false;
		}

		/// <summary>
		/// Uses the same parsing rules for the UseHTMLBodyInOutlook key; false means the Outlook
		/// body is set to plain text.
		/// </summary>
		protected bool UseHTMLBodyInOutlook()
		{
			string UseOutlookFromConfig = ConfigurationManager.AppSettings["UseHTMLBodyInOutlook"];
			if (string.IsNullOrWhiteSpace(UseOutlookFromConfig))
			{
				return false;
			}

			bool result;
			if (bool.TryParse(UseOutlookFromConfig, out result))
			{
				return result;
			}

			return false;
		}

		public void SendMailWithLocalClient(string[] files, DevExpress.XtraPrinting.EmailOptions options, ReportParams parameters)
		{
			if (UseOutlookInsteadMapi())
			{
				SendByOutlook(files, options, parameters);
				return;
			}
			SendByMapi(files, options, parameters);
		}

		public void SendByOutlook(string[] files, DevExpress.XtraPrinting.EmailOptions options, ReportParams parameters)
		{
			// Creates the COM object for this class ID and casts it to the Outlook Application
			// interface; this fails if no such COM class is registered.
			Microsoft.Office.Interop.Outlook.Application outlook = (Microsoft.Office.Interop.Outlook.Application)Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("0006F03A-0000-0000-C000-000000000046")));
			Microsoft.Office.Interop.Outlook.MailItem mailItem = (Microsoft.Office.Interop.Outlook.MailItem)outlook.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);
			// Builds the To line as "Name <address>" from the employee name and mail address in
			// parameters.
			mailItem.To = parameters.EmployeeName + " <" + parameters.MailEmployeeParameters.EmailEmployee + ">";
			mailItem.Subject = MailSecureParameters.MailTitle;
			mailItem.Body = MailSecureParameters.MailBody;

			if (UseHTMLBodyInOutlook())
			{
				mailItem.BodyFormat = Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatHTML;
			}
			else
			{
				mailItem.BodyFormat = Microsoft.Office.Interop.Outlook.OlBodyFormat.olFormatPlain;
			}

			// Attaches each file by value at position i + 1, with its bare file name as the
			// display name. The message is then only displayed, non-modally, so the user reviews
			// and sends it; nothing is sent by this method.
			for (int i = 0; i < files.Length; i++)
			{
				mailItem.Attachments.Add(files[i], Microsoft.Office.Interop.Outlook.OlAttachmentType.olByValue, i + 1, Path.GetFileName(files[i]));

			}
			((Microsoft.Office.Interop.Outlook._MailItem)mailItem).Display(false);
		}

		public void SendByMapi(string[] files, DevExpress.XtraPrinting.EmailOptions options, ReportParams parameters)
		{
			try
			{
				// Checks for MAPI32.DLL in the Windows system directory. Without it, the method
				// throws before options is touched, with a Polish message asking the user to
				// install a MAPI-capable mail program.
				if (!File.Exists(Environment.SystemDirectory + "\\MAPI32.DLL"))
				{
					throw new Exception("Nie można wysłać wiadomości e-mail.\r\n" +
						"Na dysku brak pliku MAPI32.DLL. Zainstaluj program pocztowy obsługujący MAPI.");
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}

			// Clears any additional recipients already on the passed options before this
			// employee's message is prepared.
			options.AdditionalRecipients.Clear();

			// When secured mail is not allowed, subject, body and recipients stay as options
			// already carries them, apart from the cleared additional recipients.
			if (MailSecureParameters.IsSecuredMailAllowed)
			{
				options.Subject = MailSecureParameters.MailTitle;
				options.Body = MailSecureParameters.MailBody;

				// A null or empty employee address adds no recipient.
				if (!string.IsNullOrEmpty(parameters.MailEmployeeParameters.EmailEmployee))
				{
					var recipient = new Recipient();
					recipient.Address = parameters.MailEmployeeParameters.EmailEmployee;
					recipient.ContactName = parameters.EmployeeName;
					options.AddRecipient(recipient);
				}
				
			}			
			// Loops until the send call returns or the user declines a retry; a send failure never
			// leaves this method as an exception and ends in the dialogs below.
			bool remainInLoop = true;
			while (remainInLoop)
			{
				try
				{					
					// Saves the working directory and restores it in finally, so later relative
					// paths resolve as before whatever the MAPI call does to it.
					string currentDirectory = Directory.GetCurrentDirectory();					
					try
					{
						// A throwaway Control supplies the window handle for the MAPI call and is
						// disposed right after.
						using (System.Windows.Forms.Control control = new Control())
							base.SendViaMAPI(files, options, control.Handle);
					}
					finally
					{
						Directory.SetCurrentDirectory(currentDirectory);
					}					
					remainInLoop = false;
				}
				catch (Exception)
				{									
					// On failure, asks the user whether to retry for this employee; Yes runs the
					// loop again.
					if (XtraMessageBox.Show("Przygotowanie wiadomości do pracownika " + parameters.EmployeeName + " nie powiodło się!\r\n" +
					"Ponowić próbę?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.No)
					{
						remainInLoop = false;
						// A No leads to a second question only when ReportKit still counts emails
						// to send; answering Yes there sets ReportKit.BreakSendingEmails for the
						// caller to read.
						if (ReportKit.EmailsToSendCounter > 0 && XtraMessageBox.Show("Czy przerwać wysyłanie wiadomości?", "",
							MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
						{
							ReportKit.BreakSendingEmails = true;
						}
					}
				}
			}
		}
	}
}
