/*
 * Callback signature that maps an employee ID to that employee's MailEmployeeParameters.
 */
namespace Sage.PL.Reports
{
	public delegate MailEmployeeParameters GetEmployeeMailEventHandler(int employeeID);
}
