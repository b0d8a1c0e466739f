/*
 * Keeps one authenticated IMAP session. The constructor connects and logs in. GetMails walks the
 * Inbox and hands each message to ReadMails, which saves its attachment or, failing that, a linked
 * file. DisConnect ends the session. GetMails and DisConnect rely on the client the constructor
 * set up, so calls must follow that order. Every fetched message is returned whether or not a file
 * was saved, and invalid files are only logged.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;

namespace MailReader
{
    public class MailKitRepository
    {
        /// <summary>
        /// Set by the constructor and shared by GetMails and DisConnect; it stays connected until
        /// DisConnect.
        /// </summary>
        private ImapClient objImapClient = null;

        /// <summary>
        /// Connects to ImapServer on ImapPort and logs in
        /// </summary>
        public MailKitRepository(bool useSsl, string userName, string password)
        {
            objImapClient = new ImapClient();
            // Server and port come from appSettings; a missing ImapPort converts to 0, and a
            // non-numeric one throws FormatException before any connection is attempted.
            objImapClient.Connect(ConfigurationManager.AppSettings["ImapServer"], Convert.ToInt32(ConfigurationManager.AppSettings["ImapPort"]), useSsl);
            objImapClient.Authenticate(userName, password);
        }
        /// <summary>
        /// Reads all emails of the Inbox and downloads their files
        /// </summary>
        public List<MimeMessage> GetMails(string logfilePath)
        {
            // Null selects SearchQuery.All in the overload below.
            return GetMails(logfilePath, null);
        }
        /// <summary>
        /// Reads the emails of the Inbox from fromMailID (all emails when it is null) and downloads their files
        /// </summary>
        public List<MimeMessage> GetMails(string logfilePath, string fromMailID)
        {
            List<MimeMessage> emailslist = new List<MimeMessage>();
            ReadMails objReadMails = new ReadMails();
            string datetime = "";
            string logMessage = "";
            try
            {
                objImapClient.Inbox.Open(FolderAccess.ReadOnly);
                // With a sender given, only messages whose From header contains that text match,
                // so a partial address also matches.
                foreach (UniqueId uid in objImapClient.Inbox.Search(fromMailID == null ? SearchQuery.All : SearchQuery.FromContains(fromMailID)))
                {
                    MimeMessage objMimeMessage = objImapClient.Inbox.GetMessage(uid);
                    bool isFileFound = false;
                    bool isInvalidFile = false;
                    string mailID = string.Empty;
                    string inValidFileName = string.Empty;
                    objReadMails.DownloadAttchmentFile(objMimeMessage, logfilePath, ref isFileFound, ref isInvalidFile, ref mailID, ref inValidFileName);
                    // A linked file is tried only when no attachment was saved; both calls share
                    // the same ref flags, so an invalid result from either one is logged below.
                    if (!isFileFound)
                        objReadMails.DownloadFileFromURI(objMimeMessage, logfilePath, ref isFileFound, ref isInvalidFile, ref mailID, ref inValidFileName);
                    if (isInvalidFile)
                    {
                        File.AppendAllText(logfilePath, "-------------------------------------------------------------------------------------------------------------" + Environment.NewLine);
                        // Uses a 12-hour clock with an AM/PM marker, and the timestamp is written
                        // after the message line.
                        datetime = " TIMING :" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + Environment.NewLine;
                        logMessage = "Invalid file " + inValidFileName + " found. Email ID - " + mailID + Environment.NewLine;
                        File.AppendAllText(logfilePath, logMessage + datetime);
                        File.AppendAllText(logfilePath, "----------------------------" + Environment.NewLine);
                    }
                    // Added whether or not a file was found or was invalid; an exception from the
                    // server or from ReadMails leaves the loop and propagates, so the partial list
                    // is not returned.
                    emailslist.Add(objMimeMessage);
                }
            }
            finally
            {
                objReadMails = null;
            }
            return emailslist;
        }
        /// <summary>
        /// Quits the session and disconnects
        /// </summary>
        public void DisConnect()
        {
            objImapClient.Disconnect(true);
        }
    }
}
