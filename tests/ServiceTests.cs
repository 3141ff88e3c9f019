/*
 * Drives the real service end to end. Each test writes a TrueIPSettings XML file next to the test
 * binaries, starts the service through TestService, and polls the "TrueIP Service" event log until
 * an expected message appears. It then stops the service and checks the log entries, the settings
 * saved back to disk, or what the local HTTP, SMTP and FTP servers record under TRUEIP_TEST_DIR.
 * Settings makes the first check see a change from OldIP to NewIP, and the Email and Custom
 * helpers add notification options on top of it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using Xunit;

// The service tests share one settings file and one event log.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrueIPsvc.Tests
{
    /// <summary>
    /// Starts and stops the real service, as the service host does.
    /// </summary>
    class TestService : TrueIPService
    {
        /// <summary>
        /// Passes null as the start arguments, so the service's start path must work without any
        /// arguments.
        /// </summary>
        public void CallOnStart()
        {
            OnStart(null);
        }

        public void CallOnStop()
        {
            OnStop();
        }
    }

    /// <summary>
    /// Runs against the servers that tests/run.sh starts: the HTTP stand-in on 8088, which answers
    /// 127.0.0.1, SMTP on 8025 and FTP on 2121.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// NewIP is the address the local HTTP server answers with; OldIP is stored as PreviousIP,
        /// so the first check counts as a change.
        /// </summary>
        const string NewIP = "127.0.0.1", OldIP = "192.0.2.1";
        /// <summary>
        /// Root where the local servers write requests.log, delivered mail under mail/new and
        /// uploaded files under ftp; if the variable is unset this is null and Path.Combine throws.
        /// </summary>
        static readonly string Servers = Environment.GetEnvironmentVariable("TRUEIP_TEST_DIR");
        /// <summary>
        /// The service reads and writes its settings at this path, so Save and Load work on the
        /// same file it does.
        /// </summary>
        static readonly string SettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TrueIPsvc.settings");
        /// <summary>
        /// Used to build the expected results of %host substitution in mail, FTP files and posted
        /// fields.
        /// </summary>
        static readonly string Host = Dns.GetHostName();

        /// <summary>
        /// Checks every second, and the first check is a change from OldIP to NewIP.
        /// </summary>
        static TrueIPSettings Settings()
        {
            // No notification option is on, so a plain run logs only the change itself between the
            // start and stop messages.
            return new TrueIPSettings { CheckURL = "http://127.0.0.1:8088/", CheckInterval = 1000, PreviousIP = OldIP };
        }

        static void Save(TrueIPSettings settings)
        {
            // Overwrites the whole file, so any option not set on the object is saved with its
            // default value.
            using (var writer = new StreamWriter(SettingsFile))
                new XmlSerializer(typeof(TrueIPSettings)).Serialize(writer, settings);
        }

        static TrueIPSettings Load()
        {
            using (var reader = new StreamReader(SettingsFile))
                return (TrueIPSettings)new XmlSerializer(typeof(TrueIPSettings)).Deserialize(reader);
        }

        /// <summary>
        /// Returns messages from index from onward; callers pass the entry count taken before a
        /// run, so only that run's entries come back as long as nothing else writes to or clears
        /// the log meanwhile.
        /// </summary>
        static List<string> Logged(int from)
        {
            return new EventLog("TrueIP Service").Entries.Cast<EventLogEntry>().Skip(from).Select(e => e.Message).ToList();
        }

        /// <summary>
        /// Starts the service, waits until an entry starting with until is logged the given number of
        /// times, then for extra ms more, stops it and returns the entries of this run.
        /// </summary>
        static List<string> Run(string until, int times = 1, int extra = 0)
        {
            var service = new TestService();
            // Counting the existing entries first lets Logged skip everything left by earlier
            // tests.
            int before = new EventLog("TrueIP Service").Entries.Count;

            service.CallOnStart();
            // Polls every 100 ms for up to 20 seconds. A null until skips polling, so the run
            // lasts only the extra delay; if the message never appears, the loop times out and the
            // caller's assertions fail.
            for (var end = DateTime.Now.AddSeconds(20); until != null && DateTime.Now < end; Thread.Sleep(100))
            {
                if (Logged(before).Count(m => m.StartsWith(until)) >= times)
                    break;
            }
            // Leaves time for further checks before stopping; for example, extra 2500 with a 1000
            // ms interval allows about two more checks.
            Thread.Sleep(extra);
            service.CallOnStop();
            // Read after OnStop so that the shutdown message is included.
            return Logged(before);
        }

        static List<string> Requests(string path)
        {
            // Each line is tab separated as method, path, query, body; for example
            // "POST\t/post_ip.php\t\ttoken=..." has an empty query, and only lines whose second
            // field equals path are kept.
            return File.ReadAllLines(Path.Combine(Servers, "requests.log")).Where(l => l.Split('\t')[1] == path).ToList();
        }

        [Fact]
        public void StartWritesDefaultSettingsWhenMissing()
        {
            // With no file present, OnStart falls back to defaults and writes them out, which Load
            // then reads.
            File.Delete(SettingsFile);
            var service = new TestService();
            int before = new EventLog("TrueIP Service").Entries.Count;

            service.CallOnStart();
            // keeps the first check off the default CheckURL, which lies outside this machine
            typeof(TrueIPService).GetField("startup", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, false);
            // Loading right after OnStart relies on the defaults having been written during start
            // itself.
            var written = Load();
            service.CallOnStop();

            Assert.Equal("http://myip.dnsomatic.com", written.CheckURL);
            Assert.Equal(300000, written.CheckInterval);
            Assert.True(written.LogChangesInEventLog);
            Assert.Equal(new[] { "TrueIP started", "TrueIP shutting down" }, Logged(before));
        }

        [Fact]
        public void FailedCheckIsLoggedEveryIntervalAndKeepsTheAddress()
        {
            var settings = Settings();
            // The test relies on nothing listening on port 1, so every check fails with a
            // WebException.
            settings.CheckURL = "http://127.0.0.1:1/";
            Save(settings);

            // Waiting for a second failure shows that checks keep repeating after a failure.
            var logged = Run("Unable to retrieve the external address.", 2);

            Assert.True(logged.Count(m => m == "Unable to retrieve the external address.") >= 2);
            Assert.Contains(logged, m => m.StartsWith("System.Net.WebException: "));
            // A failed check must leave the stored address unchanged.
            Assert.Equal(OldIP, Load().PreviousIP);
        }

        [Fact]
        public void ChangeIsLoggedOnceForTheSameAddress()
        {
            Save(Settings());

            // The extra 2500 ms covers later checks that see NewIP again, and the exact list shows
            // that they log nothing.
            var logged = Run("External IP address changed", 1, 2500);

            Assert.Equal(new[] { "TrueIP started", "External IP address changed from " + OldIP + " to " + NewIP, "TrueIP shutting down" }, logged);
        }

        [Fact]
        public void StopSavesTheAddressAndRestartDoesNotNotifyAgain()
        {
            Save(Settings());
            // The first run records the change, and stopping saves NewIP as PreviousIP.
            Run("External IP address changed");
            Assert.Equal(NewIP, Load().PreviousIP);

            // With nothing to wait for, this runs 2.5 s and expects only start and stop, because
            // every check now matches the saved address.
            var logged = Run(null, 0, 2500);

            Assert.Equal(new[] { "TrueIP started", "TrueIP shutting down" }, logged);
        }

        static TrueIPSettings Email(int port)
        {
            var settings = Settings();
            settings.SendEmailNotification = true;
            // Recipients are comma separated, and the test expects a single message that names
            // both.
            settings.EmailSendToAddress = "one@example.com,two@example.com";
            settings.EmailSendFromAddress = "trueip@example.com";
            // %host, %oldip and %ip are replaced before sending, as the subject assertion below
            // shows.
            settings.EmailSubject = "%host changed from %oldip to %ip";
            settings.EmailSMTPServer = "127.0.0.1";
            settings.EmailPort = port;
            return settings;
        }

        [Fact]
        public void EmailGoesToEachAddressWithVariablesReplaced()
        {
            Save(Email(8025));

            var logged = Run("Sent a notification email");

            Assert.Contains("Sent a notification email to one@example.com,two@example.com successfully.", logged);
            // Single also requires exactly one stored message to carry this subject.
            var mail = Directory.GetFiles(Path.Combine(Servers, "mail", "new")).Select(File.ReadAllText)
                .Single(m => m.Contains("Subject: " + Host + " changed from " + OldIP + " to " + NewIP));
            Assert.Contains("one@example.com", mail);
            Assert.Contains("two@example.com", mail);
            // The body is never set in Email, so this sentence comes from the default message body
            // with its variables filled in.
            Assert.Contains("The computer named " + Host + " has recently had its IP address change to " + NewIP + ".", mail);
        }

        [Fact]
        public void EmailPortZeroIsLoggedAndReplacedBy587()
        {
            Save(Email(0));

            var logged = Run("There was an SMTP error");

            // IndexOf gives -1 when the warning is missing; requiring it above 0 also keeps it
            // after the start message. The send then fails, logged as the very next entry.
            int zero = logged.IndexOf("SMTP port was set to zero which is invalid. Defaulting to 587.");
            Assert.True(zero > 0);
            Assert.Equal("There was an SMTP error when trying to send the notification email.", logged[zero + 1]);
        }

        [Fact]
        public void PostOnlineSendsTokenHostnameAndAddress()
        {
            var settings = Settings();
            settings.PostTrueIPOnline = true;
            settings.TrueIPOnlineToken = "token1";
            settings.TrueIPOnlineURL = "http://127.0.0.1:8088/post_ip.php";
            Save(settings);
            // The first post uses the machine name, which is URL-escaped in the form body.
            Assert.Contains("Posted new IP address to TrueIP Online", Run("Posted new IP address"));

            // OverrideHostname replaces the machine name with TrueIPOnlineHostname.
            settings.OverrideHostname = true;
            settings.TrueIPOnlineHostname = "office";
            Save(settings);
            Assert.Contains("Posted new IP address to TrueIP Online", Run("Posted new IP address"));

            // Both runs' requests are compared in order; the empty query field shows that token,
            // hostname and ipaddress travel in the body.
            Assert.Equal(new[]
            {
                "POST\t/post_ip.php\t\ttoken=token1&hostname=" + Uri.EscapeDataString(Host) + "&ipaddress=" + NewIP,
                "POST\t/post_ip.php\t\ttoken=token1&hostname=office&ipaddress=" + NewIP
            }, Requests("/post_ip.php"));
        }

        [Fact]
        public void FtpUploadWritesTheFileWithVariablesReplaced()
        {
            var settings = Settings();
            settings.FTPUpload = true;
            // The port is given inside FTPServer, as host:port.
            settings.FTPServer = "127.0.0.1:2121";
            settings.FTPUsername = "trueip";
            settings.FTPPassword = "trueip";
            Save(settings);

            var logged = Run("FTP file upload complete");

            // 226 is the FTP reply code for a completed transfer.
            Assert.Contains(logged, m => m.StartsWith("FTP file upload complete, status: 226"));
            // The uploaded file is named trueip-<host>.txt and holds the default text with %host
            // and %ip replaced.
            Assert.Equal("The IP address for the host named " + Host + " is " + NewIP + "." + Environment.NewLine,
                File.ReadAllText(Path.Combine(Servers, "ftp", "trueip-" + Host + ".txt")));
        }

        static TrueIPSettings Custom(string path, string method)
        {
            var settings = Settings();
            settings.PostCustom = true;
            settings.PostCustomURL = "http://127.0.0.1:8088" + path;
            // Callers pass "post", "Get" and "POST", so the method name is matched whatever its
            // case.
            settings.PostCustomMethod = method;
            // "%host now" checks how the space is encoded: as + in a POST form and as %20 in a GET
            // query.
            settings.PostCustomFields = new List<FieldValuePair>
            {
                new FieldValuePair("ip", "%ip"), new FieldValuePair("was", "%oldip"), new FieldValuePair("note", "%host now")
            };
            return settings;
        }

        [Fact]
        public void CustomPostSendsTheFieldsAsAForm()
        {
            Save(Custom("/custom-post", "post"));

            var logged = Run("Updated IP was posted");

            Assert.Contains("Updated IP was posted via POST to the custom URL.", logged);
            Assert.Equal(new[] { "POST\t/custom-post\t\tip=" + NewIP + "&was=" + OldIP + "&note=" + Uri.EscapeDataString(Host) + "+now" },
                Requests("/custom-post"));
        }

        [Fact]
        public void CustomGetSendsTheFieldsAsAQuery()
        {
            Save(Custom("/custom-get", "Get"));

            var logged = Run("Updated IP was posted");

            Assert.Contains("Updated IP was posted via GET to the custom URL.", logged);
            // The trailing & after the last field is part of the expected query, and the body
            // field is empty.
            Assert.Equal(new[] { "GET\t/custom-get\tip=" + NewIP + "&was=" + OldIP + "&note=" + Uri.EscapeDataString(Host) + "%20now&\t" },
                Requests("/custom-get"));
        }

        [Fact]
        public void CustomPostAndGetLogAFailedRequest()
        {
            // Both methods target a port with nothing listening; each must log the error and no
            // success message.
            foreach (var method in new[] { "POST", "GET" })
            {
                var settings = Custom("/custom-down", method);
                settings.PostCustomURL = "http://127.0.0.1:1/custom-down";
                Save(settings);

                var logged = Run("There was an error trying to post your URL");

                Assert.Contains("There was an error trying to post your URL using the Custom Post process.", logged);
                Assert.DoesNotContain(logged, m => m.StartsWith("Updated IP was posted"));
            }
        }

        [Fact]
        public void CustomWithAnotherMethodIsLogged()
        {
            Save(Custom("/custom-put", "PUT"));

            var logged = Run("Unable to POST or GET");

            Assert.Contains("Unable to POST or GET. It looks like you didn't pick a method.", logged);
            // requests.log may not exist if no HTTP request was made, so its existence is checked
            // first; a PUT setting must send nothing.
            Assert.False(File.Exists(Path.Combine(Servers, "requests.log")) && Requests("/custom-put").Any());
        }
    }
}
