/*
 * Checks calls made on a logged-in account: storage statistics and quota, publishing and
 * unpublishing a file, resending the activation email, and the session values embedded in web
 * links. Each test makes its own account through NewAccount, so no state is shared between tests.
 */
using System;
using System.Linq;
using System.Threading;
using Telmeria.EvriLix;
using Xunit;
using static Backend.Tests.Services;

namespace Backend.Tests
{
    /// <summary>
    /// The account-level calls of a logged-in account.
    /// </summary>
    public class AccountTests
    {
        [Fact]
        public void StatisticsGiveUseAndQuota()
        {
            var trial = NewAccount();
            Put(trial, "a.bin", Data(5000));
            // Storage adds the upload to the account's totals a moment later.
            for (int i = 0; i < 50 && trial.GetAccountStatistics(None).Used != 5000; i++)
            {
                // Up to 50 polls at 200 ms, about ten seconds in all, before the assertion below
                // is allowed to fail.
                Thread.Sleep(200);
            }

            Assert.Equal(5000, trial.GetAccountStatistics(None).Used);
            // A new account reports -1 as its quota, while the paid account reports 107374182400
            // bytes, which is 100 GiB.
            Assert.Equal(-1, trial.GetAccountStatistics(None).Quota);
            Assert.Equal(107374182400, new SysatiaAccountHandler().Connect("paid@example.com", "paid-secret").GetAccountStatistics(None).Quota);
        }

        [Fact]
        public void PublicationsAreListedUntilUnpublished()
        {
            var account = NewAccount();
            var item = Put(account, "docs/report 1.txt", Data(100));
            var url = account.Publish(item, "for Bob");
            // The file resource is the path within the container, rooted with a slash and
            // percent-encoded, so "report 1.txt" becomes "report%201.txt".
            Assert.Equal("/docs/report%201.txt", url.FileResource);
            Assert.Equal("for Bob", account.GetAllPublications().Single().Message);

            account.Unpublish(item);
            Assert.Empty(account.GetAllPublications());
        }

        [Fact]
        public void ActivationEmailIsSentAgain()
        {
            string email = NewEmail();
            NewAccount(email).ResendActicationEmail();
            Assert.Contains(Kept("activationEmails"), r => (string) r["email"] == email);
        }

        [Fact]
        public void LinksCarryTheSession()
        {
            // The cast gives access to the Swift account's session, whose id and token the links
            // must carry; it fails if NewAccount returns another IAccount type.
            var account = (Telmeria.EvriLix.Swift.SysatiaSwiftAccount) NewAccount();
            var session = account._session.Session;
            Assert.Contains("&sessionId=" + session.Session.Id + "&sessionKey=" + session.Token, account.WebAppUrl);
            // The two links carry the same id and token under different parameter names: sessionId
            // and sessionKey for the web app, sid and t for the upgrade page.
            Assert.Contains("&sid=" + session.Session.Id + "&t=" + session.Token, account.UpgradeUrl);
        }
    }
}
