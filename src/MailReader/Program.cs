using System.Configuration;

namespace MailReader
{
    internal static class Program
    {
        /// <summary>
        /// One run: reads the mails of the senders in FromMailIDs, or all mails when none is set
        /// </summary>
        internal static void Main()
        {
            ReadMails objReadMails = new ReadMails();
            string logfilePath = ConfigurationManager.AppSettings["LogFilePath"];
            string fromMailIDs = ConfigurationManager.AppSettings["FromMailIDs"];
            // An empty or whitespace-only setting means no sender filter. Otherwise the whole
            // setting string is passed on as it is, without splitting.
            if (string.IsNullOrWhiteSpace(fromMailIDs))
                objReadMails.Read_Emails(logfilePath);
            else
                objReadMails.Read_Emails(logfilePath, fromMailIDs);
        }
    }
}
