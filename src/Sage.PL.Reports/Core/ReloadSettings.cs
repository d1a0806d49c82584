/*
 * Two process-wide flags, both starting true, shared through static fields.
 */
namespace Sage.PL.Reports
{
    public static class ReloadSettings
    {
        public static bool ReloadMailSecureParameters = true;
        public static bool ReloadDigitalSignatureConfiguration = true;
    }
}
