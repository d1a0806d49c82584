/*
 * Static counterpart of DigitalSignatureConfiguration's fields, so the process holds one server
 * and database signing setup at a time.
 */
namespace Sage.PL.Reports
{
    public static class LoadedDigitalSignatureConfiguration
    {
        public static string ServerName { get; set; }
        public static string DBName { get; set; }
        public static bool Signed { get; set; }
        public static bool PersonalFilesSigned { get; set; }
        public static string SerialNumber { get; set; }
        public static string Subject { get; set; }
    }
}
