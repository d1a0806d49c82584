/*
 * Callback signature that takes a token scope string and returns an access token string.
 */
namespace Sage.PL.Reports
{
	public delegate string GetAccessTokenEventHandler(string tokenScope);
}
