using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Telmeria.WS.SysatiaType;

namespace Telmeria.Sysatia.Interface
{
    /// <summary>
    /// One logged-in storage account.
    /// </summary>
    public interface IAccount
    {
        event EventHandler<BandwidthConsumedEventArgs> BandwidthConsumed;

        string UpgradeUrl { get; }

        string WebAppUrl { get; }

        long UploadBandwidth { get; set; }

        long DownloadBandwidth { get; set; }

        ICacheHelper CacheHelper { get; set; }

        IHash DummyHash { get; }

        IDictionary<string, string> Get(Stream stream, IStorableObject source, CancellationToken cancelToken, object target = null);

        void Put(Stream stream, IStorableObject destination, CancellationToken cancelToken, object target = null, IDictionary<string, string> metadata = null);

        void Copy(IStorableObject source, IStorableObject destination, CancellationToken cancelToken, IDictionary<string, string> metadata = null);

        void Move(IStorableObject source, IStorableObject destination, CancellationToken cancelToken);

        void Mkdir(IStorableObject dir, CancellationToken cancelToken, IDictionary<string, string> metadata = null);

        void Delete(IStorableObject obj, CancellationToken cancelToken);

        IEnumerable<IStorableObject> List(IStorableObject prefix, CancellationToken cancelToken, ICacheHelper helper, bool recursive = true, Func<string, bool> excludeFilter = null);

        IEnumerable<IStorableObject> List(IStorableObject prefix, CancellationToken cancelToken, bool recursive = true, Func<string, bool> excludeFilter = null);

        IStorableObject Exists(IStorableObject obj, CancellationToken cancelToken, IDictionary<string, string> metadata = null);

        IEnumerable<IContainer> Containers(CancellationToken cancelToken);

        void CreateContainer(IContainer cont, CancellationToken cancelToken, IDictionary<string, string> metadata = null);

        void DeleteContainer(IContainer cont, CancellationToken cancelToken);

        ContainerStatistics GetContainerStatistics(IContainer container, CancellationToken cancelToken);

        IDictionary<string, string> Metadata(IContainer container, CancellationToken cancelToken, bool useCache = true);

        void AddContainerMetadata(IContainer container, CancellationToken cancelToken, IDictionary<string, string> metadata);

        IHash ComputeHash(IStorableObject reference, Stream input, CancellationToken cancelToken);

        IHash DeserializeHash(byte[] serialized);

        IEnumerable<IPublishUrl> GetAllPublications();

        IPublishUrl Publish(IStorableObject obj, string comment);

        void Unpublish(IStorableObject obj);

        AccountStatistics GetAccountStatistics(CancellationToken cancelToken);

        void ResendActicationEmail();
    }
}
