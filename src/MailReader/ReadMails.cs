/*
 * Downloads mail-back data files: it fetches messages over IMAP for a list of sender IDs, saves
 * .csv attachments to disk, and fetches zip files from links found in message bodies. Read_Emails
 * fans out to ReadImap once per sender, and each ReadImap call builds its own MailKitRepository
 * from the credential settings and asks it for that sender's mails. DownloadAttchmentFile and
 * DownloadFileFromURI each take one MimeMessage and report back through ref flags. When the
 * IsInceptionService setting is "1", files are sorted into subfolders whose names GetFolderName
 * derives from the file name inside the download. Every step appends banner lines to the log file
 * at logfilePath, and failures are logged rather than rethrown, except in GetFolderName and
 * DownloadTempFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.IO.Compression;
using System.Text.RegularExpressions;
using MimeKit;
using MailKit;
using System.Configuration;

namespace MailReader
{
    /// <summary>
    /// Holds no fields; every method reads its settings from ConfigurationManager.AppSettings at
    /// call time and logs by appending to the file named by logfilePath, which File.AppendAllText
    /// creates if missing but whose directory must already exist.
    /// </summary>
    public class ReadMails
    {
        /// <summary>
        /// Reads All emails there is no condition
        /// </summary>
        /// <param name="logfilePath"></param> This is need for update status for this method
        /// <param name="fromMailIDs"></param> From email IDs for validate emails which we have to download
        public void Read_Emails(string logfilePath,string fromMailIDs)
        {
            string logMessage = "";
            string datetime = "";
            try
            {
                // The split does no trimming, so "id1, id2" yields "id1" and " id2" with its
                // leading space, and ",," yields empty entries; each piece is passed to ReadImap
                // as it is. A null argument throws here, and the catch below logs it.
                string[] fromEmailIDs = fromMailIDs.Split(',');

                //Update logfile status
                File.AppendAllText(logfilePath, "-------------------------------------------------------------------------------------------------------------" + Environment.NewLine);
                // The timestamp uses a 12-hour clock with an AM/PM marker and an abbreviated month
                // name from the current culture, so the log text depends on the machine's culture
                // settings.
                datetime = " TIMING :" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + Environment.NewLine;
                logMessage = "Read_Emails methods execution started " + Environment.NewLine;
                File.AppendAllText(logfilePath, logMessage + datetime);
                File.AppendAllText(logfilePath, "----------------------------" + Environment.NewLine);

                // ReadImap catches and logs its own exceptions, so a failure for one sender does
                // not stop the loop; the next sender is still processed and the completion banner
                // is still written.
                foreach (string fromMailID in fromEmailIDs)
                    ReadImap(logfilePath, fromMailID);
                File.AppendAllText(logfilePath, "-------------------------------------------------------------------------------------------------------------" + Environment.NewLine);
                datetime = " TIMING :" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + Environment.NewLine;
                logMessage = "Read_Emails methods execution completed successfully. " + Environment.NewLine;
                File.AppendAllText(logfilePath, logMessage + datetime);
                File.AppendAllText(logfilePath, "----------------------------" + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // Update logfile status for error
                datetime = " TIMING :" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + Environment.NewLine;
                logMessage = Environment.NewLine + Environment.NewLine + "***********ERROR*********** " + Environment.NewLine;

                // If the log path itself is the cause of the failure, these appends throw again
                // from inside the catch and the exception leaves the method.
                File.AppendAllText(logfilePath, logMessage + datetime);
                File.AppendAllText(logfilePath, "Read_Emails failed." + Environment.NewLine + ex.Message + ex.ToString() + Environment.NewLine);
                File.AppendAllText(logfilePath, "***********ERROR END***********" + Environment.NewLine);
            }
        }
        /// <summary>
        /// Overload with no sender filter: it builds one repository from the same credential
        /// settings and calls the single-argument GetMails once, wrapped in the same start and
        /// completion banners.
        /// </summary>
        public void Read_Emails(string logfilePath)
        {
            string logMessage = "";
            string datetime = "";
            MailKitRepository objMailKitRepository = null;
            try
            {

                // The repository is built before the start banner is written, so a constructor
                // failure produces only the error block, with no start line.
                objMailKitRepository = new MailKitRepository(true, ConfigurationManager.AppSettings["PopAuthenticateEmailID"], ConfigurationManager.AppSettings["PopAuthenticatePassword"]);
                //Update logfile status
                File.AppendAllText(logfilePath, "-------------------------------------------------------------------------------------------------------------" + Environment.NewLine);
                datetime = " TIMING :" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + Environment.NewLine;
                logMessage = "Read_Emails methods execution started " + Environment.NewLine;
                File.AppendAllText(logfilePath, logMessage + datetime);
                File.AppendAllText(logfilePath, "----------------------------" + Environment.NewLine);
                List<MimeMessage> emailslist = objMailKitRepository.GetMails(logfilePath);
                File.AppendAllText(logfilePath, "-------------------------------------------------------------------------------------------------------------" + Environment.NewLine);
                datetime = " TIMING :" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + Environment.NewLine;
                logMessage = "Read_Emails methods execution completed successfully. " + Environment.NewLine;
                File.AppendAllText(logfilePath, logMessage + datetime);
                File.AppendAllText(logfilePath, "----------------------------" + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // Update logfile status for error
                datetime = " TIMING :" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + Environment.NewLine;
                logMessage = Environment.NewLine + Environment.NewLine + "***********ERROR*********** " + Environment.NewLine;

                File.AppendAllText(logfilePath, logMessage + datetime);
                File.AppendAllText(logfilePath, "Read_Emails failed." + Environment.NewLine + ex.Message + ex.ToString() + Environment.NewLine);
                File.AppendAllText(logfilePath, "***********ERROR END***********" + Environment.NewLine);
            }
        }
        /// <summary>
        /// Read emails
        /// </summary>
        /// <param name="logfilePath"></param> This is need for update status for this method 
        /// <param name="fromMailID"></param> From email ID from which we have to download emails
        private void ReadImap(string logfilePath, string fromMailID)
        {
            string logMessage = "";
            string datetime = "";
            MailKitRepository objMailKitRepository = null;
            string mailKitRepositoryName = string.Empty;
            try
            {
                try
                {
                    // A new repository is built for every sender, so the credentials are read
                    // again and a fresh connection is made on each call from Read_Emails.
                    objMailKitRepository = new MailKitRepository(true, ConfigurationManager.AppSettings["PopAuthenticateEmailID"], ConfigurationManager.AppSettings["PopAuthenticatePassword"]);
                    //Update logfile status
                    File.AppendAllText(logfilePath, "-------------------------------------------------------------------------------------------------------------" + Environment.NewLine);
                    datetime = " TIMING :" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + Environment.NewLine;
                    logMessage = "GetMails methods execution started. Email ID - " + fromMailID + Environment.NewLine;
                    File.AppendAllText(logfilePath, logMessage + datetime);
                    File.AppendAllText(logfilePath, "----------------------------" + Environment.NewLine);
                    // The sender ID is handed to GetMails as its filter, so only that sender's
                    // mails are fetched in this call.
                    List<MimeMessage> emailslist = objMailKitRepository.GetMails(logfilePath, fromMailID);
                    File.AppendAllText(logfilePath, "-------------------------------------------------------------------------------------------------------------" + Environment.NewLine);
                    datetime = " TIMING :" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + Environment.NewLine;
                    logMessage = "GetMails methods execution completed successfully. Email ID - " + fromMailID + Environment.NewLine;
                    File.AppendAllText(logfilePath, logMessage + datetime);
                    File.AppendAllText(logfilePath, "----------------------------" + Environment.NewLine);
                    objMailKitRepository.DisConnect();
                }
                catch (MailKit.Net.Imap.ImapCommandException imapCommandException)
                {
                    // ImapCommandException is caught before the general Exception because it is
                    // the more specific type. Both handlers only log, so the caller carries on as
                    // if the call succeeded.
                    File.AppendAllText(logfilePath, "-------------------------------------------------------------------------------------------------------------" + Environment.NewLine);
                    datetime = " TIMING :" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + Environment.NewLine;
                    logMessage = "ReadImap methods execution failed. " + mailKitRepositoryName + Environment.NewLine + imapCommandException.Message + imapCommandException.ToString() + Environment.NewLine;
                    File.AppendAllText(logfilePath, logMessage + datetime);
                    File.AppendAllText(logfilePath, "----------------------------" + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    File.AppendAllText(logfilePath, "-------------------------------------------------------------------------------------------------------------" + Environment.NewLine);
                    datetime = " TIMING :" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + Environment.NewLine;
                    logMessage = "ReadImap methods execution failed. " + mailKitRepositoryName + Environment.NewLine + ex.Message + ex.ToString() + Environment.NewLine;
                    File.AppendAllText(logfilePath, logMessage + datetime);
                    File.AppendAllText(logfilePath, "----------------------------" + Environment.NewLine);
                }
            }
            finally
            {
                // Only the local reference is cleared here; nothing is disposed in this block.
                objMailKitRepository = null;
            }
        }
        /// <summary>
        /// Saves each .csv attachment of one message and reports through the ref parameters.
        /// isFileFound and isInvalidFile are only ever set to true and never reset, so a caller
        /// must start them at false. mailID receives the resolved sender or recipient ID whenever
        /// the code gets past the address lookup.
        /// </summary>
        internal void DownloadAttchmentFile(MimeMessage mimeMesage, string logfilePath, ref bool isFileFound, ref bool isInvalidFile, ref string mailID, ref string inValidFileName)
        {
            string savePath = string.Empty;
            string fileName = string.Empty;
            string datetime = "";
            string logMessage = "";
            string fromEmail = string.Empty;
            string toEmail = string.Empty;
            string[] emailIDs = null;
            string compareID = string.Empty;
            string unzipFileName = string.Empty;
            IEnumerable<MimeKit.MailboxAddress> messagefrom = null;
            IEnumerable<MimeKit.MailboxAddress> messageTo = null;
            try
            {
                // There are five fixed slots; a setting that is missing leaves its slot null. Such
                // a slot never equals the sender address, because fromEmail starts as an empty
                // string.
                emailIDs = new string[5];
                if (ConfigurationManager.AppSettings["CamsMailBackID"] != null) emailIDs[0] = ConfigurationManager.AppSettings["CamsMailBackID"];
                if (ConfigurationManager.AppSettings["KarvyMailBackID"] != null) emailIDs[1] = ConfigurationManager.AppSettings["KarvyMailBackID"];
                if (ConfigurationManager.AppSettings["FranklinMailBackID"] != null) emailIDs[2] = ConfigurationManager.AppSettings["FranklinMailBackID"];
                if (ConfigurationManager.AppSettings["FranklinMailBackID1"] != null) emailIDs[3] = ConfigurationManager.AppSettings["FranklinMailBackID1"];
                if (ConfigurationManager.AppSettings["CamsMailBackID1"] != null) emailIDs[4] = ConfigurationManager.AppSettings["CamsMailBackID1"];

                // Only the first From mailbox is used. An empty From list leaves fromEmail as the
                // empty string.
                messagefrom = mimeMesage.From.Mailboxes;
                foreach (var v in messagefrom)
                {
                    fromEmail = v.Address;
                    break;
                }
                messageTo = mimeMesage.To.Mailboxes;
                foreach (var v in messageTo)
                {
                    toEmail = v.Address;
                    break;
                }
                // If the setting is missing or "0", the mail-back ID list is checked. If it is
                // "1", the sender is kept. Any other value skips both branches, and mailID is
                // simply the sender.
                if (ConfigurationManager.AppSettings["IsInceptionService"] == null || ConfigurationManager.AppSettings["IsInceptionService"] == "0")
                {
                    if (emailIDs != null)
                    {
                        if (emailIDs.Count() > 0)
                        {
                            foreach (string d in emailIDs)
                            {
                                // Example: when the first From address equals one of the
                                // configured mail-back IDs, fromEmail is replaced by the first To
                                // address, so mailID and the log lines name the recipient instead
                                // of the sending service.
                                if (fromEmail == d)
                                {
                                    compareID = d;
                                    fromEmail = toEmail;
                                    break;
                                }
                            }
                        }
                    }
                }
                else if (ConfigurationManager.AppSettings["IsInceptionService"] == "1")
                    compareID = fromEmail;
                mailID = fromEmail;

                // isFileFound becomes true as soon as the message has any attachment, even one
                // that is not a .csv and so is never saved.
                if (mimeMesage.Attachments.Count() > 0)
                {
                    isFileFound = true;
                    // OfType<MimePart> skips attachment entries that are not MimePart, such as
                    // attached messages.
                    foreach (MimePart attachment in mimeMesage.Attachments.OfType<MimePart>())
                    {
                        if (attachment.IsAttachment)
                        {
                            // Only .csv files pass, with the extension matched case-insensitively.
                            // An attachment with no file name makes GetExtension return null, so
                            // ToLower throws and the outer catch logs the failure.
                            if (System.IO.Path.GetExtension(attachment.FileName).ToLower() == ".csv")
                            {
                                File.AppendAllText(logfilePath, "-------------------------------------------------------------------------------------------------------------" + Environment.NewLine);
                                datetime = " TIMING :" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + Environment.NewLine;
                                logMessage = "DownloadAttchmentFile methods execution started. " + fromEmail + Environment.NewLine;
                                File.AppendAllText(logfilePath, logMessage + datetime);
                                File.AppendAllText(logfilePath, "----------------------------" + Environment.NewLine);
                                // In the default mode every file goes flat into DownloadFilePath.
                                // In mode "1" the target folder depends on the attachment's
                                // content.
                                if (ConfigurationManager.AppSettings["IsInceptionService"] == null || ConfigurationManager.AppSettings["IsInceptionService"] == "0")
                                    savePath = ConfigurationManager.AppSettings["DownloadFilePath"];
                                else
                                {
                                    savePath = ConfigurationManager.AppSettings["DownloadPath"];
                                    // The attachment is first written under a Temp folder inside
                                    // DownloadPath. DownloadTempFile returns the name of the
                                    // archive's first entry, or the attachment's own name when the
                                    // attachment is not a valid zip.
                                    unzipFileName = DownloadTempFile(savePath + Path.DirectorySeparatorChar + "Temp" + Path.DirectorySeparatorChar, attachment);
                                    // Example: a returned name "mlbk123.dbf" becomes "MLBK123",
                                    // and GetFolderName maps it by its prefix. The label is
                                    // appended to DownloadPath without a separator, so that
                                    // setting needs a trailing separator to produce a subfolder.
                                    savePath = ConfigurationManager.AppSettings["DownloadPath"] + GetFolderName(System.IO.Path.GetFileNameWithoutExtension(unzipFileName).ToUpper());

                                }
                                DirectoryInfo di = new DirectoryInfo(savePath);
                                if (!di.Exists)
                                {
                                    di.Create();
                                }
                                // At most one older copy is removed: the first file whose last
                                // '_'-separated part equals the attachment name. "A_B_data.csv"
                                // splits to "A", "B", "data.csv" and so matches "data.csv"; a
                                // plain "data.csv" matches too, since its only part is the whole
                                // name.
                                FileInfo[] destFiles = di.GetFiles();
                                if (destFiles.Length > 0)
                                {
                                    foreach (FileInfo file in destFiles)
                                    {
                                        string[] fileNames = file.Name.Split('_');
                                        if (fileNames.Length > 0)
                                        {
                                            if (fileNames[fileNames.Length - 1] == attachment.FileName)
                                            {
                                                File.Delete(file.FullName);
                                                break;
                                            }
                                        }

                                    }
                                }
                                // GetFileName strips any directory part from the attachment name,
                                // so the file lands directly in di. File.Create overwrites a file
                                // of the same name.
                                using (var fileStream = System.IO.File.Create(di.FullName + Path.DirectorySeparatorChar + Path.GetFileName(attachment.FileName)))
                                {
                                    // DecodeTo removes the transfer encoding, such as base64, so
                                    // the raw file bytes are written.
                                    attachment.Content.DecodeTo(fileStream);
                                }
                                File.AppendAllText(logfilePath, "-------------------------------------------------------------------------------------------------------------" + Environment.NewLine);
                                datetime = " TIMING :" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + Environment.NewLine;
                                logMessage = "DownloadAttchmentFile methods execution completed. " + fromEmail + Environment.NewLine;
                                File.AppendAllText(logfilePath, logMessage + datetime);
                                File.AppendAllText(logfilePath, "----------------------------" + Environment.NewLine);
                                if (!string.IsNullOrWhiteSpace(fileName))
                                {
                                    if (System.IO.Path.GetExtension(fileName).ToLower() != ".dbf")
                                    {
                                        isInvalidFile = true;
                                        inValidFileName = di.FullName + Path.DirectorySeparatorChar + attachment.FileName;
                                    }
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Update logfile status for error
                datetime = " TIMING :" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + Environment.NewLine;
                logMessage = Environment.NewLine + Environment.NewLine + "***********ERROR*********** " + Environment.NewLine;

                File.AppendAllText(logfilePath, logMessage + datetime);
                File.AppendAllText(logfilePath, "DownloadAttchmentFile failed. From Email = " + fromEmail + " | To Email =" + toEmail + Environment.NewLine);
                File.AppendAllText(logfilePath, "Read_Emails failed." + Environment.NewLine + ex.Message + ex.ToString() + Environment.NewLine);
                File.AppendAllText(logfilePath, "***********ERROR END***********" + Environment.NewLine);
            }
            finally
            {
                messagefrom = null;
                messageTo = null;           
            }
        }
        /// <summary>
        /// Looks in the message body for a download link, saves the zip it points to, and reports
        /// through the same ref parameters as DownloadAttchmentFile, which are also only ever set
        /// to true. It handles at most one zip link per message; a second link pattern is tried
        /// only when no link was found.
        /// </summary>
        internal void DownloadFileFromURI(MimeMessage mimeMesage, string logfilePath, ref bool isFileFound, ref bool isInvalidFile, ref string mailID, ref string inValidFileName)
        {
            string savePath = string.Empty;
            Match matches = null;
            string fileName = string.Empty;
            string uriLink = string.Empty;
            string datetime = "";
            string logMessage = "";
            string fromEmail = string.Empty;
            string toEmail = string.Empty;
            string messageBody = string.Empty;
            string compareID = string.Empty;
            string[] emailIDs = null;
            string unzipFileName = string.Empty;
            string tempZipFilePath = string.Empty;
            decimal fileSize;
            fileSize = 0;

            IEnumerable<MimeKit.MailboxAddress> messagefrom = null;
            IEnumerable<MimeKit.MailboxAddress> messageTo = null;
            try
            {
                // The plain-text body is preferred. The HTML body is used only when the text body
                // is null or whitespace, and if both are empty the method does nothing and leaves
                // every ref output untouched.
                messageBody = mimeMesage.TextBody;
                if (string.IsNullOrWhiteSpace(messageBody))
                {
                    messageBody = mimeMesage.HtmlBody;
                }
                if (!string.IsNullOrWhiteSpace(messageBody))
                {
                    // Only three mail-back settings are read here, unlike the five used for
                    // attachments, so the senders that get swapped for their recipient differ
                    // between the two methods.
                    emailIDs = new string[3];
                    if (ConfigurationManager.AppSettings["CamsMailBackID"] != null) emailIDs[0] = ConfigurationManager.AppSettings["CamsMailBackID"];
                    if (ConfigurationManager.AppSettings["KarvyMailBackID"] != null) emailIDs[1] = ConfigurationManager.AppSettings["KarvyMailBackID"];
                    if (ConfigurationManager.AppSettings["CamsMailBackID1"] != null) emailIDs[2] = ConfigurationManager.AppSettings["CamsMailBackID1"];

                    messagefrom = mimeMesage.From.Mailboxes;
                    foreach (var v in messagefrom)
                    {
                        fromEmail = v.Address;
                        break;
                    }
                    messageTo = mimeMesage.To.Mailboxes;
                    foreach (var v in messageTo)
                    {
                        toEmail = v.Address;
                        break;
                    }

                    // Mode selection and the sender-to-recipient swap follow the same rules as in
                    // DownloadAttchmentFile.
                    if (ConfigurationManager.AppSettings["IsInceptionService"] == null || ConfigurationManager.AppSettings["IsInceptionService"] == "0")
                    {
                        if (emailIDs != null)
                        {
                            if (emailIDs.Count() > 0)
                            {
                                foreach (string d in emailIDs)
                                {
                                    if (fromEmail == d)
                                    {
                                        compareID = d;
                                        fromEmail = toEmail;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else if (ConfigurationManager.AppSettings["IsInceptionService"] == "1")
                        compareID = fromEmail;
                    mailID = fromEmail;
                    // Finds the first http or https link that the lazy tail extends up to "zip".
                    // Only the first match in the body is ever examined.
                    matches = Regex.Match(messageBody, @"http(s)?://([\w+?\.\w+])+([a-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*\(\)_\-\=\+\\\/\?\.\:\;\'\,]*?.zip)");
                    // Length 0 means no match, so the HTML body is searched as a second try. A
                    // null HtmlBody makes Regex.Match throw, and the outer catch logs that.
                    if (matches.Length == 0)
                        matches = Regex.Match(mimeMesage.HtmlBody, @"http(s)?://([\w+?\.\w+])+([a-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*\(\)_\-\=\+\\\/\?\.\:\;\'\,]*?.zip)");
                    if (matches != null)
                    {
                        if (matches.Groups.Count > 0)
                        {
                            // Group 0 is the whole link, while the numbered groups hold fragments
                            // such as the optional "s" and one host character. The "http" test
                            // therefore normally keeps just the full link.
                            foreach (Group match in matches.Groups)
                            {
                                if (match.Value.Contains("http"))
                                {
                                    // Any link that is found counts as a file found, even if its
                                    // extension turns out not to be .zip.
                                    isFileFound = true;
                                    if (Path.GetExtension(match.Value).ToLower() == ".zip")
                                    {
                                        File.AppendAllText(logfilePath, "-------------------------------------------------------------------------------------------------------------" + Environment.NewLine);
                                        datetime = " TIMING :" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + Environment.NewLine;
                                        logMessage = "DownloadFileFromURI methods execution started. " + fromEmail + Environment.NewLine;
                                        File.AppendAllText(logfilePath, logMessage + datetime);
                                        File.AppendAllText(logfilePath, "----------------------------" + Environment.NewLine);
                                        uriLink = match.Value;
                                        // The local file name is the last path segment of the
                                        // link.
                                        fileName = Path.GetFileName(match.Value);
                                        if (ConfigurationManager.AppSettings["IsInceptionService"] == null || ConfigurationManager.AppSettings["IsInceptionService"] == "0")
                                            savePath = ConfigurationManager.AppSettings["DownloadFilePath"];
                                        else
                                        {
                                            savePath = ConfigurationManager.AppSettings["DownloadPath"];
                                            // In mode "1" the zip is downloaded twice. The
                                            // temporary copy exists only so its name can pick the
                                            // folder, and the final path then adds the sender:
                                            // DownloadPath + label + separator + fromEmail.
                                            tempZipFilePath = savePath + Path.DirectorySeparatorChar + "Temp" + Path.DirectorySeparatorChar + fileName;
                                            Directory.CreateDirectory(Path.GetDirectoryName(tempZipFilePath));

                                            WebClient tempZipClient = new WebClient();
                                            tempZipClient.DownloadFile(match.Value, tempZipFilePath);
                                            savePath = ConfigurationManager.AppSettings["DownloadPath"] + GetFolderName(System.IO.Path.GetFileNameWithoutExtension(tempZipFilePath).ToUpper()) + Path.DirectorySeparatorChar + fromEmail;
                                        }
                                        DirectoryInfo di = new DirectoryInfo(savePath);
                                        if (!di.Exists)
                                        {
                                            di.Create();
                                        }
                                        FileInfo[] destFiles = di.GetFiles();
                                        if (destFiles.Length > 0)
                                        {
                                            foreach (FileInfo file in destFiles)
                                            {
                                                // Only an exact name match is deleted here, unlike
                                                // the '_'-suffix match used for attachments.
                                                // WebClient.DownloadFile would overwrite the file
                                                // anyway.
                                                if (file.Name == fileName)
                                                {
                                                    File.Delete(file.FullName);
                                                    break;
                                                }
                                            }
                                        }
                                        WebClient Client = new WebClient();
                                        Client.DownloadFile(match.Value, savePath + Path.DirectorySeparatorChar + fileName);//download file here
                                        // FileMode.Open opens the file for both reading and
                                        // writing, which ZipArchiveMode.Update requires. A
                                        // downloaded file that is not a zip makes the ZipArchive
                                        // constructor throw, which is logged by the outer catch
                                        // after isFileFound has already been set.
                                        using (FileStream zipToOpen = new FileStream(savePath + Path.DirectorySeparatorChar + fileName, FileMode.Open))
                                        {
                                            using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
                                            {
                                                foreach (var entry in archive.Entries)
                                                {
                                                    // Each pass reads Entries[0], so unzipFileName ends
                                                    // up as the name of the archive's first entry. An
                                                    // empty archive leaves it empty and skips the .dbf
                                                    // check below.
                                                    if (entry.Archive.Entries.Count() > 0)
                                                    {
                                                        unzipFileName = entry.Archive.Entries[0].Name;
                                                        try
                                                        {
                                                            // If reading the entry's Length throws, the catch
                                                            // falls back to a size of 0.
                                                            fileSize = entry.Archive.Entries[0].Length;
                                                        }
                                                        catch
                                                        {
                                                            fileSize = 0;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        File.AppendAllText(logfilePath, "-------------------------------------------------------------------------------------------------------------" + Environment.NewLine);
                                        datetime = " TIMING :" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + Environment.NewLine;
                                        logMessage = "DownloadFileFromURI methods completed. " + fromEmail + Environment.NewLine;
                                        File.AppendAllText(logfilePath, logMessage + datetime);
                                        File.AppendAllText(logfilePath, "----------------------------" + Environment.NewLine);
                                        // When the first entry is not a .dbf file, the message is
                                        // flagged and inValidFileName gets the full path of the
                                        // saved zip.
                                        if (!string.IsNullOrWhiteSpace(unzipFileName))
                                        {
                                            if (System.IO.Path.GetExtension(unzipFileName).ToLower() != ".dbf")
                                            {
                                                isInvalidFile = true;
                                                inValidFileName = savePath + Path.DirectorySeparatorChar + fileName;
                                            }
                                        }

                                        // The loop stops after the first zip link has been
                                        // handled.
                                        break;
                                    }
                                    else
                                    {
                                        // A link whose extension is not .zip is flagged as
                                        // invalid, and the loop goes on to the remaining groups.
                                        isInvalidFile = true;
                                        inValidFileName = fileName;
                                    }
                                }
                            }
                        }
                    }
                    // This fallback runs only when no zip-style link was seen. It applies when the
                    // sender equals the mail-back setting compared on the next line, or when the
                    // service runs in mode "1".
                    if (!isFileFound)
                    {
                        if (fromEmail == ConfigurationManager.AppSettings["SundaramMailBackID"] || ConfigurationManager.AppSettings["IsInceptionService"] == "1")
                        {
                            // This pattern has no zip suffix and a greedy tail, so it takes the
                            // first http or https link in the HTML body, whatever it points to.
                            matches = Regex.Match(mimeMesage.HtmlBody, @"http(s)?://([\w+?\.\w+])+([a-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*\(\)_\-\=\+\\\/\?\.\:\;\'\,]*)");
                            if (matches != null)
                            {
                                if (matches.Groups.Count > 0)
                                {
                                    foreach (Group match in matches.Groups)
                                    {
                                        if (match.Value.Contains("http"))
                                        {
                                            isFileFound = true;
                                            // When the link contains the host text tested here,
                                            // the file name is pulled from the HTML body by the
                                            // helper below and the loop stops.
                                            if (match.Value.Contains("www.sundarambnpparibasfs.in"))
                                            {

                                                string sundaramFileName = GetSundaramFileName(mimeMesage.HtmlBody);


                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Update logfile status for error
                datetime = " TIMING :" + DateTime.Now.ToString("dd-MMM-yyyy hh:mm:ss tt") + Environment.NewLine;
                logMessage = Environment.NewLine + Environment.NewLine + "***********ERROR*********** " + Environment.NewLine;

                File.AppendAllText(logfilePath, logMessage + datetime);
                // fileName and uriLink are still empty if the failure happened before a zip link
                // was handled.
                File.AppendAllText(logfilePath, "DownloadFileFromURI file " + fileName + " from " + uriLink + " failed. " + Environment.NewLine);
                File.AppendAllText(logfilePath, "Read_Emails failed." + Environment.NewLine + ex.Message + ex.ToString() + Environment.NewLine);
                File.AppendAllText(logfilePath, "***********ERROR END***********" + Environment.NewLine);
            }
            finally
            {
                messagefrom = null;
                messageTo = null;              
            }
        }
        /// <summary>
        /// Cuts a file name out of HTML text. It looks for four opening-parenthesis markers in a
        /// fixed order and takes the first one that is found. Any exception, such as a negative
        /// length, is swallowed and the empty string is returned.
        /// </summary>
        private string GetSundaramFileName(string htmlBody)
        {
            string fileName = string.Empty;
            int i, j, x;
            i = 0;
            j = 0;
            x = 0;
            try
            {
                i = htmlBody.IndexOf("(ER04");
                if (i < 0)
                {
                    i = htmlBody.IndexOf("(ER02");
                }
                if (i < 0)
                {
                    i = htmlBody.IndexOf("(non_channel_report");
                }
                if (i < 0)
                {
                    i = htmlBody.IndexOf("(investor static");
                }
                if (i > 0)
                {
                    // j is the first "dbf" anywhere in the body, not necessarily the one after the
                    // marker. If it comes before i, the length is negative, Substring throws, and
                    // the catch leaves fileName empty.
                    j = htmlBody.IndexOf("dbf");
                    x = j - i;
                    // Example: in "xx(ER04A.dbf)", i = 2 and j = 9, so x = 7 and Substring(3, 9)
                    // returns "ER04A.dbf". The + 1 skips the parenthesis and the + 2 makes sure
                    // all of "dbf" is included.
                    fileName = htmlBody.Substring(i + 1, x + 2);
                }

            }
            catch
            {

            }
            return fileName;
        }
        /// <summary>
        /// Maps an uppercased base file name to one of four folder labels, or to "" when no rule
        /// matches. The rules run in order and a later match overwrites an earlier one. For
        /// example, "TR123R2" first gets the suffix label from R2 and then the prefix label from
        /// TR, which it keeps. "M123" gets the prefix label, but "MLBK1" is left to the third rule.
        /// </summary>
        internal string GetFolderName(string fileName)
        {
            string folderName = "";
            try
            {
                // CAMS Names : end with R2 or R9
                if (fileName.Substring(fileName.Length - 2, 2) == "R2" || fileName.Substring(fileName.Length - 2, 2) == "R9") { folderName = "CAMS"; }
                // KARVY Names : TR*** or WM*** or WT*** or 201*** or M*** other than MLBK***
                if (fileName.Substring(0, 2) == "TR" || fileName.Substring(0, 2) == "WM" || fileName.Substring(0, 2) == "WT" ||
                   (fileName.Length >= 3 && fileName.Substring(0, 3) == "201") || (fileName.Substring(0, 1) == "M" && fileName.Length >= 4 && fileName.Substring(0, 4) != "MLBK"))
                { folderName = "KARVY"; }
                // FRANKLIN Names : MLBK*** or ARN-***
                if (fileName.Length >= 4 && ((fileName.Substring(0, 4) == "MLBK") || (fileName.Substring(0, 4) == "ARN-"))) { folderName = "FRANKLIN"; }
                // SUNDARAM Names : ER02********.dbf, ER04********.dbf, non_channel_report_yyyy_mm_dd_hh_mm_ss.dbf, investor static   
                if (fileName.Length >= 4 && ((fileName.Substring(0, 4) == "ER02" || fileName.Substring(0, 4) == "ER04") || fileName.Contains("non_channel") || fileName.Contains("investor static"))) { folderName = "SUNDARAM"; }
            }
            catch
            {
                // A bare throw keeps the original stack trace. Callers inside their own try blocks
                // log the error there.
                throw;
            }
            finally
            {
            }

            return folderName;
        }
        /// <summary>
        /// Saves an attachment under savePath and returns the name of the first entry in it when it
        /// is a zip archive. The caller uses the result to choose the destination folder.
        /// </summary>
        private string DownloadTempFile(string savePath, MimePart attachment)
        {
            string folderName = "";
            try
            {
                DirectoryInfo di = new DirectoryInfo(savePath);
                if (!di.Exists)
                {
                    di.Create();
                }
                // Older files are removed by the same '_'-suffix rule as in DownloadAttchmentFile,
                // so only the first match is deleted.
                FileInfo[] destFiles = di.GetFiles();
                if (destFiles.Length > 0)
                {
                    foreach (FileInfo file in destFiles)
                    {
                        string[] fileNames = file.Name.Split('_');
                        if (fileNames.Length > 0)
                        {
                            if (fileNames[fileNames.Length - 1] == attachment.FileName)
                            {
                                File.Delete(file.FullName);
                                break;
                            }
                        }

                    }
                }
                using (var fileStream = System.IO.File.Create(di.FullName + Path.DirectorySeparatorChar + Path.GetFileName(attachment.FileName)))
                {
                    attachment.Content.DecodeTo(fileStream);
                }
                // The file just written is reopened as a zip in Update mode, which needs the
                // read-write access that FileMode.Open gives.
                using (FileStream zipToOpen = new FileStream(di.FullName + Path.DirectorySeparatorChar + Path.GetFileName(attachment.FileName), FileMode.Open))
                {
                    using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            if (entry.Archive.Entries.Count() > 0)
                            {
                                // Every pass reads Entries[0], so the result is the first entry's
                                // name. An empty archive leaves the result as "".
                                folderName = entry.Archive.Entries[0].Name;
                            }
                        }
                    }
                }
            }
            catch (InvalidDataException)
            {
                // A file that is not a valid zip falls back to the attachment's own name, so
                // folder selection then works from that name.
                folderName = attachment.FileName;
            }
            catch
            {
                // Other errors, such as I/O failures, go up to the caller, whose catch logs them.
                throw;
            }

            return folderName;
        }

    }
}
