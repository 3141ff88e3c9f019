/*
 * Runs as a Windows service that fetches the machine's external address as text from a configured
 * URL. When that text differs from the last value seen, it sends notifications through the event
 * log, email, a form post, FTP and a custom HTTP request. OnStart loads settings from an XML file
 * beside the executable and starts a background worker, which checks about one second after start
 * and then each time the configured interval has elapsed. The last address lives in previous_ip,
 * which the worker and OnStop share; OnStop waits for the worker to exit, then writes the address
 * back into the settings file so the next start compares against it. Message templates go through
 * ReplaceVariables, and failures are reported through LogEvent instead of stopping the service.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.ServiceProcess;
using System.Text;
using System.Xml.Serialization;

namespace TrueIPsvc
{
    public partial class TrueIPService : ServiceBase
    {
        /// <summary>
        /// Created in the constructor, and created again by LogEvent if it is still null; every
        /// message goes to the custom log that CreateEventLog registers.
        /// </summary>
        private EventLog eventLog;

        /// <summary>
        /// Runs the polling loop; OnStop polls IsBusy on it to learn when the loop has exited.
        /// </summary>
        private System.ComponentModel.BackgroundWorker MainThread;
        /// <summary>
        /// Only OnStop sets shutdown, which ends the loop; startup forces a check on the first pass
        /// and is cleared after that pass.
        /// </summary>
        private bool shutdown = false, startup = true;

        /// <summary>
        /// Raw text returned by the last successful check, or the saved PreviousIP at start; it is
        /// null when nothing was saved, so the first check counts as a change.
        /// </summary>
        private string previous_ip;

        /// <summary>
        /// Loaded once in OnStart, and OnStop serializes this same object, so edits made to the
        /// settings file while the service runs are replaced at stop.
        /// </summary>
        TrueIPSettings tipSettings;

        /// <summary>
        /// Setting up the event log here lets LoadSettings, which runs later in OnStart, log its
        /// failures.
        /// </summary>
        public TrueIPService()
        {
            InitializeComponent();

            CreateEventLog();
        }

        protected override void OnStart(string[] args)
        {
            // Settings must be loaded before the worker starts, because the loop reads
            // CheckInterval and CheckURL from tipSettings.
            LoadSettings();

            eventLog.WriteEntry("TrueIP started");

            MainThread = new System.ComponentModel.BackgroundWorker();
            MainThread.DoWork += MainThread_DoWork;
            MainThread.RunWorkerCompleted += MainThread_RunWorkerCompleted;
            MainThread.RunWorkerAsync();
        }

        /// <summary>
        /// The loop sleeps in one-second steps and counts milliseconds, so with the default
        /// CheckInterval of 300000 a check runs every 300 passes, about five minutes; an interval
        /// of 1000 or less gives a check every second. The short sleep also limits how long OnStop
        /// waits to about one second plus any check in progress.
        /// </summary>
        private void MainThread_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            int elapsed = 0;
            while (!shutdown)
            {
                System.Threading.Thread.Sleep(1000);
                elapsed = elapsed + 1000;

                if (elapsed >= tipSettings.CheckInterval || startup)
                {
                    elapsed = 0;
                    PerformChecks();
                }

                // Cleared after the first pass, so later passes depend only on elapsed time.
                startup = false;
            }
        }

        /// <summary>
        /// Downloads the address synchronously on the worker thread and compares the whole response
        /// body, so a change in its whitespace alone also counts as a change.
        /// </summary>
        private void PerformChecks()
        {
            try
            {
                WebClient wc = new WebClient();

                // set our user agent to something silly
                wc.Headers.Add(string.Format("User-agent: LantaVia Software - TrueIP Service - {0}", typeof(TrueIPService).Assembly.GetName().Version));

                // A failed download throws before previous_ip is touched, so the next successful
                // check still compares against the last good value.
                string externalip = wc.DownloadString(tipSettings.CheckURL);
                wc.Dispose();

                if (externalip != previous_ip)
                    PerformNotifications(externalip, previous_ip);

                // Updated once the notifications return; the email, online, FTP and custom senders
                // catch their own errors, so a failure in any of them does not cause a retry for
                // the same address.
                previous_ip = externalip;
            }
            catch (Exception ex)
            {
                LogEvent("Unable to retrieve the external address.", ex);
            }
        }

        /// <summary>
        /// Channels run in a fixed order, each switched on by its own setting; on the first change
        /// with no saved address oldip is null, and the event-log text then shows an empty old
        /// value.
        /// </summary>
        private void PerformNotifications(string newip, string oldip)
        {
            if (tipSettings.LogChangesInEventLog)
                eventLog.WriteEntry("External IP address changed from " + oldip + " to " + newip);

            if (tipSettings.SendEmailNotification)
                SendEmail(newip, oldip);

            if (tipSettings.PostTrueIPOnline)
                PostTrueIPOnline(newip);

            if (tipSettings.FTPUpload)
                FTPUpload(newip, oldip);

            if (tipSettings.PostCustom)
                PostCustomURL(newip, oldip);
        }

        /// <summary>
        /// Sends the token, host name and new address as form fields in a blocking upload; the
        /// machine's DNS host name is used unless OverrideHostname supplies TrueIPOnlineHostname
        /// instead.
        /// </summary>
        private void PostTrueIPOnline(string newip)
        {
            try
            {
                var hostname = Dns.GetHostName();
                if (tipSettings.OverrideHostname)
                    hostname = tipSettings.TrueIPOnlineHostname;

                WebClient wc = new WebClient();
                wc.Headers.Add(string.Format("User-agent: LantaVia Software - TrueIP Service - {0}", typeof(TrueIPService).Assembly.GetName().Version));

                NameValueCollection VarCollection = new NameValueCollection();
                VarCollection.Add("token", tipSettings.TrueIPOnlineToken);
                VarCollection.Add("hostname", hostname);
                VarCollection.Add("ipaddress", newip);

                wc.UploadValues(tipSettings.TrueIPOnlineURL, VarCollection);
                wc.Dispose();

                LogEvent("Posted new IP address to TrueIP Online");
            }
            catch (Exception ex)
            {
                LogEvent("There was an error while trying to post your IP address to TrueIP Online", ex);
            }
        }

        /// <summary>
        /// Sends the configured fields to PostCustomURL with their variables expanded, either as a
        /// form POST or as a GET query string, chosen from PostCustomMethod in any letter case.
        /// Both requests start asynchronously and report through the completion handlers; a null
        /// method or a null field list throws, and the catch below logs it.
        /// </summary>
        private void PostCustomURL(string newip, string oldip)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers.Add(string.Format("User-agent: LantaVia Software - TrueIP Service - {0}", typeof(TrueIPService).Assembly.GetName().Version));

                    //#######################
                    //      P O S T
                    //#######################
                    if (tipSettings.PostCustomMethod.ToUpper() == "POST")
                    {
                        NameValueCollection VarCollection = new NameValueCollection();

                        foreach (FieldValuePair fvp in tipSettings.PostCustomFields)
                            VarCollection.Add(fvp.Field, ReplaceVariables(fvp.Value, newip, oldip));

                        client.UploadValuesCompleted += Wc_UploadValuesCompleted;
                        // The transfer completes asynchronously, so exceptions raised during it
                        // never reach the catch below; the completion handler logs them.
                        client.UploadValuesAsync(new Uri(tipSettings.PostCustomURL), VarCollection);

                        VarCollection.Clear();
                        return;
                    }

                    //#######################
                    //       G E T 
                    //#######################
                    if (tipSettings.PostCustomMethod.ToUpper() == "GET")
                    {
                        // Each field name and expanded value is escaped with Uri.EscapeDataString
                        // and each pair ends with &, so fields ip=%ip and h=%host on host PC1 give
                        // ?ip=<new address>&h=PC1& appended to the URL.
                        StringBuilder requestParams = new StringBuilder();

                        foreach (FieldValuePair fvp in tipSettings.PostCustomFields)
                        {
                            requestParams.Append(Uri.EscapeDataString(fvp.Field));
                            requestParams.Append("=");
                            requestParams.Append(Uri.EscapeDataString(ReplaceVariables(fvp.Value, newip, oldip)));
                            requestParams.Append("&");
                        }

                        // The ? is always added, so the base URL should not already carry a query
                        // string.
                        string fullRequestURL = tipSettings.PostCustomURL + "?" + requestParams.ToString();

                        client.DownloadStringCompleted += Wc_DownloadStringCompleted;
                        client.DownloadStringAsync(new Uri(fullRequestURL));
                        return;
                    }
                }

                // Reached only when PostCustomMethod is neither POST nor GET in any letter case,
                // because both branches return.
                LogEvent("Unable to POST or GET. It looks like you didn't pick a method.");
            }
            catch (Exception ex)
            {
                LogEvent("There was an error trying to post your URL using the Custom Post process.", ex);
            }
        }

        /// <summary>
        /// Reports the outcome of the asynchronous POST; e.Error holds whatever the transfer threw.
        /// </summary>
        private void Wc_UploadValuesCompleted(object sender, UploadValuesCompletedEventArgs e)
        {
            if (e.Error != null)
                LogEvent("There was an error trying to post your URL using the Custom Post process.", e.Error);
            else
                LogEvent("Updated IP was posted via POST to the custom URL.");
        }

        /// <summary>
        /// Reports the GET request the same way; the response body is not examined.
        /// </summary>
        private void Wc_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (e.Error != null)
                LogEvent("There was an error trying to post your URL using the Custom Post process.", e.Error);
            else
                LogEvent("Updated IP was posted via GET to the custom URL.");
        }

        /// <summary>
        /// Builds the message from the email settings, with subject and body expanded by
        /// ReplaceVariables, and sends it synchronously on the worker thread; the timeout is in
        /// milliseconds, so 10000 means ten seconds.
        /// </summary>
        private void SendEmail(string newip, string oldip)
        {
            try
            {
                var fromAddress = new MailAddress(tipSettings.EmailSendFromAddress);
                MailMessage mail = new MailMessage();
                mail.From = fromAddress;
                mail.To.Add(tipSettings.EmailSendToAddress);
                mail.Subject = ReplaceVariables(tipSettings.EmailSubject, newip, oldip);
                mail.Body = ReplaceVariables(tipSettings.EmailMessageBody, newip, oldip);

                SmtpClient smtp = new SmtpClient(tipSettings.EmailSMTPServer);
                smtp.Timeout = 10000;

                if (tipSettings.EmailRequireSSL)
                    smtp.EnableSsl = true;

                // EmailPort defaults to 587, so zero appears only when the settings file sets it
                // explicitly; zero falls back to 587 and is logged, and any other value is used as
                // given.
                if (tipSettings.EmailPort == 0)
                {
                    LogEvent("SMTP port was set to zero which is invalid. Defaulting to 587.");
                    smtp.Port = 587;
                }
                else
                    smtp.Port = tipSettings.EmailPort;

                // Without this flag no credentials are set, and the client connects without
                // authenticating.
                if (tipSettings.EmailRequireAuthentication)
                    smtp.Credentials = new NetworkCredential(tipSettings.EmailUsername, tipSettings.EmailPassword);

                smtp.Send(mail);
                mail.Dispose();
                smtp.Dispose();

                LogEvent("Sent a notification email to " + tipSettings.EmailSendToAddress + " successfully.");
            }
            catch (SmtpException smex)
            {
                // SMTP failures get their own message; other errors, such as a malformed address
                // rejected by MailAddress, fall through to the general catch.
                LogEvent("There was an SMTP error when trying to send the notification email.", smex);
            }
            catch (Exception ex)
            {
                LogEvent("There was an error trying to send the notification email", ex);
            }
        }

        private void FTPUpload(string newip, string oldip)
        {
            try
            {
                var request = (FtpWebRequest)WebRequest.Create("ftp://" + tipSettings.FTPServer + tipSettings.FTPRemotePath + ReplaceVariables(tipSettings.FTPFileName, newip, oldip));
                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.Credentials = new NetworkCredential(tipSettings.FTPUsername, tipSettings.FTPPassword);

                // Copy the contents of the file to the request stream.
                byte[] fileContents = Encoding.UTF8.GetBytes(ReplaceVariables(tipSettings.FTPFileContents, newip, oldip));
                // ContentLength is the UTF-8 byte count, which is larger than the character count
                // when the text has non-ASCII characters.
                request.ContentLength = fileContents.Length;

                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(fileContents, 0, fileContents.Length);
                }

                // The upload is confirmed only by asking for the response after the request stream
                // closes; the server's status text goes to the log.
                var response = (FtpWebResponse)request.GetResponse();
                LogEvent(string.Format("FTP file upload complete, status: {0}", response.StatusDescription));
                response.Close();
            }
            catch (Exception ex)
            {
                LogEvent("There was an error trying to upload your document to the FTP server.", ex);
            }
        }

        private void MainThread_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
        }

        protected override void OnStop()
        {
            eventLog.WriteEntry("TrueIP shutting down");

            // A check in progress finishes first, so the address it finds is saved too.
            shutdown = true;
            while (MainThread.IsBusy)
                System.Threading.Thread.Sleep(100);

            // Storing the address lets the next start compare against it, so the first check after
            // a restart does not count as a change.
            tipSettings.PreviousIP = previous_ip;
            SaveSettings(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TrueIPsvc.settings"));
        }

        /// <summary>
        /// Starts from defaults so that a missing or unreadable file still leaves usable settings.
        /// A missing file is written out with those defaults; a file that fails to deserialize
        /// keeps the defaults, and previous_ip stays unchanged.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                tipSettings = new TrueIPSettings();

                string sFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TrueIPsvc.settings");
                if (File.Exists(sFile))
                {
                    XmlSerializer xmls = new XmlSerializer(tipSettings.GetType());
                    using (StreamReader tr = new StreamReader(sFile))
                        tipSettings = (TrueIPSettings)xmls.Deserialize(tr);
                }
                else
                    SaveSettings(sFile);

                previous_ip = tipSettings.PreviousIP;
            }
            catch (Exception ex)
            {
                LogEvent("There was an error loading your settings file.", ex);
            }
        }

        /// <summary>
        /// Overwrites the whole file with the current settings; failures are logged rather than
        /// thrown, so OnStop still completes.
        /// </summary>
        private void SaveSettings(string sFile)
        {
            try
            {
                XmlSerializer xmls = new XmlSerializer(tipSettings.GetType());
                TextWriter writer = new StreamWriter(sFile);
                xmls.Serialize(writer, tipSettings);

                writer.Close();
                writer.Dispose();
            }
            catch (Exception ex)
            {
                LogEvent("There was an error saving your previous IP address.", ex);
            }
        }

        private void LogEvent(string msg)
        {
            LogEvent(msg, null);
        }

        /// <summary>
        /// If eventLog is null, it is created and the call repeats once the field is set. An
        /// exception is logged as a second entry holding only its type and message, without a stack
        /// trace.
        /// </summary>
        private void LogEvent(string msg, Exception ex)
        {
            if (eventLog == null)
            {
                CreateEventLog();
                LogEvent(msg, ex);
            }
            else
            {
                eventLog.WriteEntry(msg);
                if (ex != null)
                    eventLog.WriteEntry(ex.GetType().ToString() + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Registers the source in a custom log of the same name when the source is missing. Any
        /// failure is written instead to a text file in the base directory, replacing its earlier
        /// content.
        /// </summary>
        private void CreateEventLog()
        {
            try
            {
                eventLog = new EventLog();
                if (!EventLog.SourceExists("TrueIP Service"))
                    EventLog.CreateEventSource("TrueIP Service", "TrueIP Service");

                eventLog.Source = "TrueIP Service";
                eventLog.Log = "TrueIP Service";
            }
            catch (Exception ex)
            {
                var file = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "badthingshappened.txt"));
                file.Write(ex.ToString());
                file.Close();
                file.Dispose();
            }
        }

        /// <summary>
        /// Expands %host, %ip, %oldip and %internal in that order, and looks up the host name and
        /// internal list on every call, even when the input contains none of them. A null oldip
        /// removes %oldip, because string.Replace treats a null replacement as empty.
        /// </summary>
        private string ReplaceVariables(string input, string newip, string oldip)
        {
            var hostname = Dns.GetHostName();
            string internalips = GetInternalIPList();

            return input
                .Replace("%host", hostname)
                .Replace("%ip", newip)
                .Replace("%oldip", oldip)
                .Replace("%internal", internalips);
        }

        /// <summary>
        /// Lists the local host's resolved addresses, dropping IPv6 link-local, multicast and
        /// site-local ones, so IPv4 and other IPv6 addresses remain, joined one per line.
        /// </summary>
        public static string GetInternalIPList()
        {
            List<string> ips = new List<string>();
    
            foreach (var address in Dns.GetHostAddresses(Dns.GetHostName()))
            {
                if (address.IsIPv6LinkLocal == false && address.IsIPv6Multicast == false && address.IsIPv6SiteLocal == false)
                    ips.Add(address.ToString());
            }

            return string.Join(Environment.NewLine, ips.ToArray());
        }
    }
}
