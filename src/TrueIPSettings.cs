/*
 * Holds every option the service reads, as public fields that XmlSerializer writes to and reads
 * from the settings file. Deserialization starts from the parameterless constructor, so any
 * element missing from the file keeps the default set by an initializer or the constructor.
 * Template fields use the %host, %ip, %oldip and %internal variables that the service expands.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;

namespace TrueIPsvc
{
    [Serializable]
    public class TrueIPSettings
    {
        /// <summary>
        /// Serialized as an attribute of the root element rather than as a child element.
        /// </summary>
        [XmlAttribute("xml:space")]
        public string spacing = "preserve";

        // external IP check
        public string CheckURL = "http://myip.dnsomatic.com";
        /// <summary>
        /// Milliseconds between checks; the polling loop adds 1000 after each one-second sleep, so
        /// 300000 means about five minutes.
        /// </summary>
        public int CheckInterval;

        // logging
        public bool LogChangesInEventLog;

        // previous IP address
        public string PreviousIP;

        // email settings
        public bool SendEmailNotification;
        public string EmailSendToAddress;
        public string EmailSubject;
        public string EmailSendFromAddress;
        public string EmailMessageBody = string.Format("Hello!{0}{0}The computer named %host has recently had its IP address change to %ip. Also, the internal addresses are:{0}%internal{0}{0}That is all.", Environment.NewLine);
        public string EmailSMTPServer;
        /// <summary>
        /// A value of zero is replaced by 587 when mail is sent.
        /// </summary>
        public int EmailPort = 587;
        public bool EmailRequireAuthentication;
        public string EmailUsername;
        public string EmailPassword;
        public bool EmailRequireSSL;

        // trueip online settings
        public bool PostTrueIPOnline;
        public string TrueIPOnlineToken;
        public bool OverrideHostname;
        public string TrueIPOnlineHostname;
        public string TrueIPOnlineURL = "https://trueip.lantavia-software.example/post_ip.php";

        // ftp upload
        public bool FTPUpload;
        public string FTPServer;
        public string FTPUsername;
        public string FTPPassword;
        /// <summary>
        /// Placed between the server and the file name with no separator added, so it must keep
        /// both its leading and trailing slashes.
        /// </summary>
        public string FTPRemotePath = "/";
        public string FTPFileName = "trueip-%host.txt";
        public string FTPFileContents = string.Format("The IP address for the host named %host is %ip.{0}", Environment.NewLine);

        // custom url
        public bool PostCustom;
        public string PostCustomURL;
        public string PostCustomMethod;
        /// <summary>
        /// Null unless the file supplies entries; with this list null, an enabled custom request
        /// throws and logs an error.
        /// </summary>
        public List<FieldValuePair> PostCustomFields;

        public TrueIPSettings()
        {
            CheckURL = "http://myip.dnsomatic.com";
            CheckInterval = 300000;
            LogChangesInEventLog = true;
        }

        /// <summary>
        /// Returns one labelled line per email field in a fixed order, with the password included.
        /// </summary>
        public string EmailSettings()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Send email: " + SendEmailNotification.ToString());
            sb.AppendLine("Send to:" + EmailSendToAddress);
            sb.AppendLine("Send from: " + EmailSendFromAddress);
            sb.AppendLine("Subject: " + EmailSubject);
            sb.AppendLine("Body: " + EmailMessageBody);
            sb.AppendLine("SMTP server: " + EmailSMTPServer);
            sb.AppendLine("SMTP port: " + EmailPort.ToString());

            sb.AppendLine("Require authentication: " + EmailRequireAuthentication.ToString());
            sb.AppendLine("Auth username: " + EmailUsername);
            sb.AppendLine("Auth password: " + EmailPassword);
            sb.AppendLine("Require SSL: " + EmailRequireSSL.ToString());

            return sb.ToString();
        }
    }
}
