/*
 * Reads a text file named on the command line and sends its contents as a plain-text email through
 * the Azure Communication Services email client. Main parses the file by line position (subject,
 * semicolon-separated To list, semicolon-separated Cc list, then body) and passes the results to
 * SendEmail. Each outcome ends the process with its own exit code, so a calling script can tell
 * apart a missing argument, a missing file, a short file, an empty To list, a send without a
 * message id and a thrown exception.
 */
using System;
using System.IO;
using System.Diagnostics;

using System.Collections.Generic;
using System.Reflection;

using Azure;
using Azure.Communication.Email;
using Azure.Communication.Email.Models;

namespace AzureTest
{

    public class CYVIREN
    {
        public static void Program()
        {
        }
        /// <summary>
        /// Entry point; the first argument is the input file path and any further arguments are
        /// ignored.
        /// </summary>
        private static void Main(string[] args)
        { //Main start
            const int ERROR_MISSING_INPUT_FILE_NAME = 101;

            const int ERROR_FILE_NOT_EXIST = 102;
            const int ERROR_NO_DATA_IN_FILE = 104;

            if (args.Length == 0)
            {
                // With no argument, this opens a command window running dotnet --info before
                // exiting with 101.
                Process.Start("CMD.exe", "/K dotnet --info");
                Environment.Exit(ERROR_MISSING_INPUT_FILE_NAME);
                return;
            }

            string filename = args[0];

            if (!File.Exists(filename))
            {
                Environment.Exit(ERROR_FILE_NOT_EXIST);
                return;
            }

            Console.WriteLine(filename);
            string szSubject = "";
            string szBody = "";
            List<EmailAddress> toAddressList = new List<EmailAddress>(10);
            List<EmailAddress> ccAddressList = new List<EmailAddress>(10);

            int counter = 1;

            // Read the file line by line.  
            foreach (string line in System.IO.File.ReadLines(filename))
            {
                if (counter == 1)
                { // 1st line is the subject 
                    szSubject = line;
                }
                if (counter == 2)
                { // 2nd line is the receiver list 
                    if (line.Length > 0)
                    {
                        foreach (string toEmailAddress in line.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        {
                            Console.WriteLine(toEmailAddress);
                            EmailAddress toEmail = new EmailAddress(toEmailAddress);
                            toAddressList.Add(toEmail);
                        }
                    }
                }
                if (counter == 3)
                { // 3rd line is the cc list 
                    if (line.Length > 0)
                    {
                        foreach (string ccEmailAddress in line.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        {
                            Console.WriteLine(ccEmailAddress);
                            EmailAddress ccEmail = new EmailAddress(ccEmailAddress);
                            ccAddressList.Add(ccEmail);
                        }
                    }
                }
                if (counter >= 4)
                { // The rest of the file is the body 
                    // Each body line is prefixed with a newline, so body lines "Hi" and "Bye" give
                    // "\nHi\nBye".
                    szBody = szBody + "\n" + line;
                }
                counter++;
            }

            System.Console.WriteLine("There are {0} lines in the body of the message", counter - 1);

            // After the loop, counter is one more than the number of lines read. A two-line file
            // leaves counter at 3 and exits with 104. A three-line file leaves it at 4 and is sent
            // with an empty body.
            if (counter < 4) {
                Environment.Exit(ERROR_NO_DATA_IN_FILE);
                return;
            }

            System.Console.WriteLine("Subject: {0}", szSubject);
            System.Console.WriteLine("Sending Email...");

            // SendEmail's return value becomes the process exit code: 0, 2, 201 or 203.
            Environment.Exit(SendEmail(filename, szSubject, toAddressList, ccAddressList, szBody));

            Console.ReadLine();
        }

        /// <summary>
        /// Builds and sends the message synchronously, then maps the outcome to an integer status
        /// instead of throwing.
        /// </summary>
        public static int SendEmail(string filename, string szSubject, List<EmailAddress> toAddressList, List<EmailAddress> ccAddressList, string szBody)
        {
            const int SEND_EMAIL_ERROR_EMPTY_TO = 2;
            const int ERROR_SEND_FAILED = 201;
            const int ERROR_OTHER_3RD_PARTY = 203;
            const int SUCCESSED = 0;

            // The environment variable takes precedence; the literal is used only when the
            // variable is unset.
            var connectionString = Environment.GetEnvironmentVariable("COMMUNICATION_SERVICES_CONNECTION_STRING") ?? "endpoint=https://sample-lab.example/;accesskey=YOUR_ACCESS_KEY";
            var emailClient = new EmailClient(connectionString);

            //https://docs.microsoft.com/en-au/dotnet/api/azure.communication.email?view=azure-dotnet-preview

            var senderAddress = "DoNotReply@sample-lab.example";

            EmailContent emailContent = new EmailContent(szSubject);
            emailContent.PlainText = szBody;

            // No Bcc recipients are ever added, so this list stays empty.
            List<EmailAddress> bccAddressList = new List<EmailAddress>(1);

            // An empty To list returns 2 before any client call, for example when the second line
            // held only separators.
            if (toAddressList.Count == 0)
            { // For some reason, to address is empty
                Console.WriteLine("Missing receiver!");
                return SEND_EMAIL_ERROR_EMPTY_TO;
            }

            EmailRecipients emailRecipients = new EmailRecipients(toAddressList, ccAddressList, bccAddressList);
            EmailMessage emailMessage = new EmailMessage(senderAddress, emailContent, emailRecipients);

            //It's Azure.Response
            string operationId = null;
            try
            {
                // Only a non-empty MessageId in the response counts as success.
                operationId = emailClient.Send(emailMessage).Value.MessageId;

                if (!(String.IsNullOrEmpty(operationId)))
                {
                    Console.WriteLine($"Email sent, MessageId = {operationId}");
                    return SUCCESSED;
                }
                else
                {
                    Console.WriteLine($"Failed to send email.");
                    return ERROR_SEND_FAILED;
                }
            }
            catch (Exception ex)
            {
                // if something terrible happens!!!
                Console.WriteLine($"Error in sending email, {ex}");
                // Any exception from building or sending is printed in full and reported as 203.
                return ERROR_OTHER_3RD_PARTY;
            }
        }
    } // CYVIREN
} // AzureTest
