/*
 * Callback signature that takes a file path, an employee ID, a report name and a signed flag, and
 * returns a bool.
 */
namespace Sage.PL.Reports
{
	public delegate bool SendPdfFileToPersonalFilesEventHandler(string filePath, int employeeId, string raportName, bool isFileSigned);
}
