/*
 * Callback signature that takes a file path, an employee ID and a file identifier, and returns a
 * bool.
 */
namespace Sage.PL.Reports
{
	public delegate bool SendPdfFileToHSYSEventHandler(string filePath, int employeeId, string fileIdentifier);
}
