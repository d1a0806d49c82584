/*
 * An employee's e-mail address and PDF password; the example host leaves both null for an unknown
 * ID.
 */
namespace Sage.PL.Reports
{
    public class MailEmployeeParameters
    {
        public string EmailEmployee { get; set; }
        public string Password { get; set; }
    }
}
