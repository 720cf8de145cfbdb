using Telmeria.WS;

namespace Telmeria.Sysatia.Sync
{
    public static class BugReporter
    {
        /// <summary>
        /// Sends the report to the web service; a service error throws WebServiceException.
        /// </summary>
        public static void Report(string platform, string customerUuid, string nic, string account, string applicationName, string applicationVersion, string session, string reference, string reportType, string report, string customerComment)
        {
            SessionLessRequestFactory.Instance.Request<bool?>(Dispatcher.Common, "reportBug",
                new { platform, customerUuid, nic, account, applicationName, applicationVersion, session, reference, reportType, report, customerComment }).Check();
        }
    }
}
