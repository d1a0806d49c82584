// Stand-in for Microsoft.Office.Interop.Outlook: the interfaces and enums EmailHelper.SendByOutlook calls.
// Outlook is a Windows mail client that can't run here; these types only let the project's code compile and stay joined.
namespace Microsoft.Office.Interop.Outlook
{
    public interface Application
    {
        object CreateItem(OlItemType ItemType);
    }

    public interface _MailItem
    {
        string To { get; set; }
        string Subject { get; set; }
        string Body { get; set; }
        OlBodyFormat BodyFormat { get; set; }
        Attachments Attachments { get; }
        void Display(object Modal);
    }

    public interface MailItem : _MailItem
    {
    }

    public interface Attachments
    {
        object Add(object Source, object Type, object Position, object DisplayName);
    }

    public enum OlItemType { olMailItem = 0 }

    public enum OlBodyFormat { olFormatUnspecified = 0, olFormatPlain = 1, olFormatHTML = 2 }

    public enum OlAttachmentType { olByValue = 1 }
}
