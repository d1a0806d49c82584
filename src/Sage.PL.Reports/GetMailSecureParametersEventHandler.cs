/*
 * Callback signature that takes no arguments and returns a MailSecureParameters object.
 */
namespace Sage.PL.Reports
{
	public delegate MailSecureParameters GetMailSecureParametersEventHandler();
}
