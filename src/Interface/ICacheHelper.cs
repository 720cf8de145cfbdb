using System;

namespace Telmeria.Sysatia.Interface
{
    /// <summary>
    /// The caller's store of object hashes, keyed by container, path and last-modified date.
    /// Get returns null on a miss.
    /// </summary>
    public interface ICacheHelper
    {
        IHash Get(IContainer container, string relativePath, DateTime lastModified);

        void Put(IContainer container, string relativePath, DateTime lastModified, IHash hash);

        void Delete(IContainer container, string relativePath);
    }
}
