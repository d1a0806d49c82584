/*
 * One signing setup keyed by server and database name; DigitalSignatureSettings.Get deserializes a
 * JSON list of these and picks the one matching both names, ignoring case.
 */
namespace Sage.PL.Reports
{
    public class DigitalSignatureConfiguration
    {
        public string ServerName { get; set; }
        public string DBName { get; set; }
        public bool Signed { get; set; }
        public bool PersonalFilesSigned { get; set; }
        public string SerialNumber { get; set; }
        public string Subject { get; set; }
    }
}
