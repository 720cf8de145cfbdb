using System;
using System.Collections.Generic;
using System.Globalization;
using Telmeria.WS.ApplicationsType;
using Telmeria.WS.SysatiaType;

namespace Telmeria.Sysatia.Interface
{
    /// <summary>
    /// Account-level entry point of a storage back end: log-in, creation and the calls made before
    /// any account is open.
    /// </summary>
    public interface IAccountHandler
    {
        IAccount Connect(string login, string password);

        IAccount CreateAccount(string email, string name, string surname, string password, RegionInfo country, CultureInfo language);

        IOrderStruct UpgradeAccount(SysatiaOfferEnum offer, IUserData userData);

        void RecoverPasswordFromEmail(string email);

        IList<IContract> GetSysatiaAgreements(RegionInfo country);

        IGreeting GetGreetings(CultureInfo culture);

        Uri GetSlideshowUrl(CultureInfo culture);

        void ReportBug(string platform, string customerUuid, string applicationName, string applicationVersion, string session, string reference, string reportType, string report, string customerComment);
    }
}
