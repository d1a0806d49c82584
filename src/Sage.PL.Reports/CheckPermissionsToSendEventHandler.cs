/*
 * Callback signature that takes no arguments and returns a bool, used for a send-permission check.
 */
namespace Sage.PL.Reports
{
	public delegate bool CheckPermissionsToSendEventHandler();
}
