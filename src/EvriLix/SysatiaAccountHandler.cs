/*
 * Entry point for account-level web-service calls made before or outside a storage session.
 * Connect finds the user's accounts through an anonymous request, picks the first account that
 * uses infrastructure version 4 with a known offer, and opens a SysatiaSwiftAccount for it.
 * CreateAccount registers an account and then goes through Connect. The other methods fetch
 * agreements, greetings and slideshow links, or start password recovery. Connect records the nic
 * and id it picked in static fields, which ReportBug attaches to every report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Interface.Exceptions;
using Telmeria.Sysatia.Sync;
using Telmeria.Utility;
using Telmeria.WS;
using Telmeria.WS.ApplicationsType;
using Telmeria.WS.SysatiaType;
using Telmeria.WS.SessionType;

namespace Telmeria.EvriLix
{
    public class SysatiaAccountHandler : IAccountHandler
    {
        /// <summary>
        /// Static, so the last successful Connect on any instance wins; both stay "&lt;unknown&gt;"
        /// until one succeeds.
        /// </summary>
        static string LastUsedNic = "<unknown>";
        static string LastUsedAccount = "<unknown>";

        public IAccount Connect(string login, string password)
        {
            var accounts = AnonymousRequestFactory.Instance.Request<List<JSONSysatiaStruct>>(Dispatcher.Sysatia, "getHubics", new { login }).CheckAnswer();

            // Only infrastructure version 4 accounts with a known offer qualify; if several
            // qualify, the first one in the service's order is used.
            var sysatia = accounts.FirstOrDefault(h => h.InfraVersion == 4 && h.Offer != SysatiaOfferEnum.Unknown);

            if (sysatia == null)
            {
                // Accounts found but none usable means migration is needed, and each is logged as
                // "id : offer". No accounts at all is treated as bad identifiers.
                if (accounts.Count > 0)
                {
                    var acclist = string.Concat(accounts.Select(h => string.Format("{0} : {1}\n", h.Id, h.Offer)));
                    Log.Main.Error("No compatible account for {0}: \n" + acclist, login);
                    throw new LoginException("no compatible account", Translations.ACCOUNT_MIGRATION_NEEDED);
                }
                else
                {
                    throw new LoginException("bad identifiers", Translations.BAD_IDENTIFIERS);
                }
            }

            LastUsedAccount = sysatia.Id;
            LastUsedNic = sysatia.Nic;
            return new Swift.SysatiaSwiftAccount(sysatia, password);
        }

        public IAccount CreateAccount(string email, string name, string surname, string password, RegionInfo country, CultureInfo language)
        {
            // The account is created with infrastructure version 4 so that the Connect call below
            // will select it, and the email then serves as the login.
            var rq = AnonymousRequestFactory.Instance.Request<JSONNewSysatiaStruct>(Dispatcher.Sysatia, "newSysatia", new { email, name, surname, password, country = country.Name, language = language.TwoLetterISOLanguageName, infraVersion = 4 });
            rq.Check();

            return this.Connect(email, password);
        }

        public IOrderStruct UpgradeAccount(SysatiaOfferEnum offer, IUserData userData)
        {
            // Offer upgrades are not available through this handler; every call throws.
            throw new NotSupportedException();
        }

        public void RecoverPasswordFromEmail(string email)
        {
            var rq = SessionLessRequestFactory.Instance.Request<bool?>(Dispatcher.SessionHandler, "startPasswordRecover", new { email, context = "sysatia" });
            rq.Check();
        }

        public IList<IContract> GetSysatiaAgreements(RegionInfo country)
        {
            // Asks for the agreement texts of the fixed offer "25g" for the given country; a
            // service error becomes a plain Exception carrying the service message.
            var rq = AnonymousRequestFactory.Instance.Request<List<IContract>>(Dispatcher.Sysatia, "getSysatiaAgreements", new { offer = "25g", country = country.Name, withText = true });
            if (rq.error != null) throw new Exception(rq.error.message);
            return rq.answer;
        }


        public IGreeting GetGreetings(CultureInfo culture)
        {
            // Any failure, network or otherwise, is logged and turned into a null result, so
            // callers must treat null as "no greeting".
            try
            {
                AssemblyName assembly = Assembly.GetEntryAssembly().GetName();
                var rq = SessionLessRequestFactory.Instance.Request<JSONGreeting>(Dispatcher.Common, "greeting",
                    new { os = Environment.OSVersion.VersionString, application = "sysatia-sync", version = assembly.Version.ToString(), language = culture.TwoLetterISOLanguageName });
                var greetings = rq.CheckAnswer();

                // An upgrade link that is not a well-formed absolute URI is cleared, so callers
                // only ever receive a usable link or null.
                if(!Uri.IsWellFormedUriString(greetings.UpgradeLink, UriKind.Absolute))
                {
                    greetings.UpgradeLink = null;
                }

                return greetings;
            }
            catch (Exception e)
            {
                Log.Main.Error("Got error while getting greetings: {0}", e);
                return null;
            }
        }

        public Uri GetSlideshowUrl(CultureInfo culture)
        {
            var assembly = Assembly.GetEntryAssembly().GetName();

            // Defaults to "windows". A Unix platform id is reported as "macosx" only when all four
            // of /Applications, /System, /Users and /Volumes exist, and as "unix" otherwise.
            string platform = "windows";
            if (Environment.OSVersion.Platform == PlatformID.MacOSX)
                platform = "macosx";
            else if (Environment.OSVersion.Platform == PlatformID.Unix) 
            {
                // Mono run on Unix and uses this Platform value.
                // We try to detect if its Mac OS X
                if (Directory.Exists("/Applications")
                    && Directory.Exists("/System")
                    && Directory.Exists("/Users")
                    && Directory.Exists("/Volumes"))
                    platform = "macosx";
                else
                    platform = "unix";
            }

            var rq = AnonymousRequestFactory.Instance.Request<string>(Dispatcher.Sysatia, "getSlideShowUrl",
                new { application = assembly.Name, version = assembly.Version.ToString(), platform, language = culture.TwoLetterISOLanguageName.ToLower() });
            // A service error is logged and yields null rather than throwing.
            if(rq.error != null)
            {
                Log.Main.Warn("Got an error while fetching slideshow url: " + rq.error.message + " / " + rq.error.Status);
                return null;
            }

            return new Uri(rq.answer);
        }

        public void ReportBug(string platform, string customerUuid, string applicationName, string applicationVersion, string session, string reference, string reportType, string report, string customerComment)
        {
            // Adds the nic and account id of the last successful Connect to the caller's details.
            BugReporter.Report(platform, customerUuid, LastUsedNic, LastUsedAccount, applicationName, applicationVersion, session, reference, reportType, report, customerComment);

        }
    }
}
