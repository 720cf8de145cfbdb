namespace Telmeria.Sysatia.Sync
{
    /// <summary>
    /// Messages shown to the user.
    /// </summary>
    public static class Translations
    {
        public const string BAD_IDENTIFIERS = "The e-mail address or the password is wrong.";
        public const string ACCOUNT_MIGRATION_NEEDED = "Your account must be migrated before it can be used with this application.";
        public const string ACCOUNT_NOT_OK = "Your account is not active.";
        public const string CANNOT_RECONNECT = "The connection to your storage could not be restored.";
    }
}
