/*
 * Mail sending settings kept in static properties, so every instance shares one set. The example
 * host's GetMailSecureParameters callback assigns them and returns a fresh instance that carries
 * nothing of its own. PORT is decimal, so an int port such as 2525 converts implicitly.
 */
namespace Sage.PL.Reports
{
    public class MailSecureParameters
    {
        public static bool IsSecuredMailAllowed { get; set; }
        public static bool IsSMTP { get; set; }
        public static bool IsMSGraphOauth { get; set; }
        public static bool IsPassword { get; set; }
        public static bool IsSSL { get; set; }
        public static bool ToSend { get; set; }
        public static string HOST { get; set; }
        public static decimal PORT { get; set; }
        public static string MailUser { get; set; }
        public static string MailPassword { get; set; }
        public static string MailAddress { get; set; }
        public static string Name { get; set; }
        public static string MailTitle { get; set; }
        public static string MailBody { get; set; }
    }
}
