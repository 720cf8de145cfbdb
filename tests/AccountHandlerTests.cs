/*
 * Exercises the account handler's calls that need no logged-in session: login refusals and their
 * user messages, account creation and duplicate refusal, password recovery, country agreements,
 * greetings, the slideshow URL and bug reports. The web service's side effects are read back from
 * its state file through Kept, so each test looks for its own email or UUID instead of counting
 * records.
 */
using System;
using System.Globalization;
using System.Linq;
using Telmeria.EvriLix;
using Telmeria.Sysatia.Interface.Exceptions;
using Telmeria.Sysatia.Sync;
using Telmeria.WS;
using Xunit;
using static Backend.Tests.Services;

namespace Backend.Tests
{
    public class AccountHandlerTests
    {
        readonly SysatiaAccountHandler _handler = new SysatiaAccountHandler();

        /// <summary>
        /// Returns the user message of the LoginException that Connect must throw; the test fails
        /// if Connect succeeds or throws any other exception type.
        /// </summary>
        string RefusedLogin(string login, string password)
        {
            return Assert.Throws<LoginException>(() => _handler.Connect(login, password)).UserMessage;
        }

        [Fact]
        public void LogInTakesOnlyAUsableAccount()
        {
            Assert.NotNull(_handler.Connect("paid@example.com", "paid-secret"));
            // An unknown login and a wrong password both give BAD_IDENTIFIERS, so the message does
            // not tell which of the two was wrong.
            Assert.Equal(Translations.BAD_IDENTIFIERS, RefusedLogin("nobody@example.com", "paid-secret"));
            Assert.Equal(Translations.BAD_IDENTIFIERS, RefusedLogin("paid@example.com", "wrong"));
            Assert.Equal(Translations.ACCOUNT_MIGRATION_NEEDED, RefusedLogin("old@example.com", "old-secret"));
            Assert.Equal(Translations.ACCOUNT_NOT_OK, RefusedLogin("closed@example.com", "closed-secret"));
        }

        [Fact]
        public void CreatedAccountCanLogIn()
        {
            string email = NewEmail();
            var created = _handler.CreateAccount(email, "Ann", "Smith", "pass", new RegionInfo("DE"), new CultureInfo("de-DE"));
            // A newly created account has no containers; NewAccount in Services adds "files" only
            // after creation.
            Assert.Empty(created.Containers(None));
            Assert.NotNull(_handler.Connect(email, "pass"));
            // A second creation with the same email is refused with a WebServiceException rather
            // than a LoginException.
            Assert.Throws<WebServiceException>(() => _handler.CreateAccount(email, "Ann", "Smith", "pass", new RegionInfo("DE"), new CultureInfo("de-DE")));
        }

        [Fact]
        public void PasswordRecoveryIsRequested()
        {
            _handler.RecoverPasswordFromEmail("trial@example.com");
            Assert.Contains(Kept("passwordRecoveries"), r => (string) r["email"] == "trial@example.com" && (string) r["context"] == "sysatia");
            // An email with no account is refused with a WebServiceException.
            Assert.Throws<WebServiceException>(() => _handler.RecoverPasswordFromEmail("nobody@example.com"));
        }

        [Fact]
        public void AgreementsAreThoseOfTheCountry()
        {
            var agreements = _handler.GetSysatiaAgreements(new RegionInfo("BE"));
            // Assert.Equal compares the names in order, so the agreements must come back in this
            // order.
            Assert.Equal(new[] { "general-conditions", "privacy-policy" }, agreements.Select(a => a.Name));
            Assert.All(agreements, a => Assert.Contains("BE", a.Text));
        }

        [Fact]
        public void GreetingsDropAnEmptyUpgradeLink()
        {
            // The test host is newer than the stand-in's latest version, so no upgrade is offered.
            var greetings = _handler.GetGreetings(new CultureInfo("fr-FR"));
            Assert.True(greetings.CanContinue);
            Assert.False(greetings.UpgradeNeeded);
            Assert.Null(greetings.UpgradeLink);
        }

        [Fact]
        public void SlideshowUrlNamesPlatformAndLanguage()
        {
            // Only the end of the path is checked: "unix" names the platform of the test host and
            // "fr" comes from the fr-FR culture.
            Assert.EndsWith("/unix/fr.html", _handler.GetSlideshowUrl(new CultureInfo("fr-FR")).AbsolutePath);
        }

        [Fact]
        public void BugReportCarriesTheCustomerUuid()
        {
            string uuid = Guid.NewGuid().ToString();
            _handler.ReportBug("linux", uuid, "sysatia-sync", "1.2", "session", "ref-1", "crash", "stack trace", "it crashed");
            // Single also fails if the same UUID was recorded twice, so exactly one report is
            // expected per call.
            var report = Kept("bugReports").Single(r => (string) r["customerUuid"] == uuid);
            Assert.Equal("it crashed", (string) report["customerComment"]);
            Assert.Equal("stack trace", (string) report["report"]);
        }
    }
}
