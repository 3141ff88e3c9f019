/*
 * Checks two pieces of configuration without running the service: what ProjectInstaller registers
 * for the service, and the text TrueIPSettings.EmailSettings produces. Both tests only construct
 * objects and read their properties, so they need no settings file, event log or servers.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace TrueIPsvc.Tests
{
    public class InstallerAndSettingsTests
    {
        [Fact]
        public void InstallerInstallsTheServiceForAutomaticStartAsLocalService()
        {
            var installer = new ProjectInstaller();

            // Single throws if the installer holds no ServiceInstaller or more than one, so the
            // test also pins that exactly one service is registered.
            var service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(new TrueIPService().ServiceName, service.ServiceName);
            Assert.Equal("TrueIP", service.DisplayName);
            Assert.Equal("TrueIP reports your IP address when it changes.", service.Description);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalService, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        }

        [Fact]
        public void EmailSettingsHasOneLinePerEmailSetting()
        {
            var settings = new TrueIPSettings
            {
                SendEmailNotification = true, EmailSendToAddress = "one@example.com", EmailSendFromAddress = "trueip@example.com",
                EmailSubject = "changed", EmailMessageBody = "%ip", EmailSMTPServer = "smtp.example.com", EmailPort = 25,
                EmailRequireAuthentication = true, EmailUsername = "user", EmailPassword = "secret"
            };

            // Lines are compared in order, and each label's spacing must match exactly as written.
            // The trailing empty string shows that every line, the last included, ends with
            // Environment.NewLine. Require SSL is never set here, so its default of False appears.
            Assert.Equal(new[]
            {
                "Send email: True", "Send to:one@example.com", "Send from: trueip@example.com", "Subject: changed", "Body: %ip",
                "SMTP server: smtp.example.com", "SMTP port: 25", "Require authentication: True", "Auth username: user",
                "Auth password: secret", "Require SSL: False", ""
            }, settings.EmailSettings().Split(new[] { Environment.NewLine }, StringSplitOptions.None));
        }
    }
}
