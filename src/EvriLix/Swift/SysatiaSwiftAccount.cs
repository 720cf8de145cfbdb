/*
 * Connects one storage account to an OpenStack Swift-style object store and exposes it through
 * IAccount. The constructor opens a registered web-service session, and RefreshSwiftClient uses
 * that session to fetch the account's storage endpoint, credentials and quota. It then loads the
 * container list. Every storage operation runs through ProtectSwiftCall, which hands the operation
 * a fresh SwiftClient and retries on LoginException, refreshing the credentials as needed. Objects
 * from other storage back-ends are converted into SwiftStorableObject before use. Publication and
 * activation calls go straight to the web-service session and are not retried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Telmeria.Sysatia.Interface;
using System.IO;
using Newtonsoft.Json;
using Telmeria.Utility;
using Telmeria.WS.SessionType;
using Telmeria.Sysatia.Interface.Exceptions;
using Telmeria.WS.SysatiaType;
using Telmeria.WS;
using Telmeria.Sysatia.Sync;

namespace Telmeria.EvriLix.Swift
{
    class SysatiaSwiftAccount : IDisposable, IAccount
    {
        /// <summary>
        /// Hash with no segments, handed out by DummyHash.
        /// </summary>
        SwiftObjectSegments _dummyHash = new SwiftObjectSegments(Enumerable.Empty<SwiftSegmentHash>());

        ISysatiaStruct _sysatia;
        string _password;
        /// <summary>
        /// Byte quota from the account offer, or -1 for a trial offer, as set by
        /// RefreshSwiftClient.
        /// </summary>
        long _quota;

        /// <summary>
        /// Replaced by each RefreshSwiftClient call; every ProtectSwiftCall attempt builds its
        /// client from whatever holder is current.
        /// </summary>
        SwiftCredentialsHolder _credentials;
        internal RegisteredSessionFactory _session;
        /// <summary>
        /// Cache of container name to container, holding only containers whose name does not end in
        /// "_segments"; their segment counterparts hang off SegmentContainer.
        /// </summary>
        Dictionary<string, SwiftContainer> _containers = null;

        public SysatiaSwiftAccount(ISysatiaStruct sysatia, string password)
        {
            _sysatia = sysatia;
            _password = password;
            _containers = new Dictionary<string, SwiftContainer>();

            try
            {
                // The order matters: RefreshSwiftClient needs _session, and ProtectSwiftCall needs
                // the _credentials that RefreshSwiftClient sets. A bad-login status from the web
                // service becomes a LoginException; any other WebServiceException propagates
                // unchanged.
                _session = new RegisteredSessionFactory(_sysatia.Nic, _password, PasswordTypeEnum.password);
            }
            catch(WebServiceException e) when(e.Status == WebserviceStatus.BAD_LOGIN)
            {
                throw new LoginException("Bad identifiers", Translations.BAD_IDENTIFIERS, e);
            }

            RefreshSwiftClient();
            ProtectSwiftCall(CancellationToken.None, UnprotectedInitializeContainers);
        }

        /// <summary>
        /// Query parameter that asks Swift to answer listings in JSON rather than plain text.
        /// </summary>
        static readonly KeyValuePair<string, string> JsonFormat = new KeyValuePair<string, string>("format", "json");
        internal static readonly JsonSerializer Serializer = new JsonSerializer();

        #region HTTP Bandwidth follow-up

        public event EventHandler<BandwidthConsumedEventArgs> BandwidthConsumed;

        #endregion

        public string UpgradeUrl
        {
            get
            {
                // Builds a link whose query carries the account nic and id plus the current
                // session id and token, so it reflects whichever session is active when it is
                // read.
                return "https://www.cloud-vendor.example/sysaTia/upgrade.xml?uid=" + _sysatia.Nic + "&aid=" + _sysatia.Id + "&sid=" + _session.Session.Session.Id + "&t=" + _session.Session.Token;
            }
        }

        public string WebAppUrl
        {
            get
            {
                return "https://webapp.cloud-vendor.example/actions/nasLogin.php?sysatiaId=" + _sysatia.Id + "&sessionId=" + _session.Session.Session.Id + "&sessionKey=" + _session.Session.Token;
            }
        }

        public long UploadBandwidth
        {
            get
            {
                // Pure pass-through to HttpFactory; this class keeps no bandwidth setting of its
                // own.
                return HttpFactory.UploadBandwidth;
            }
            set
            {
                HttpFactory.UploadBandwidth = value;
            }
        }

        public long DownloadBandwidth
        {
            get
            {
                return HttpFactory.DownloadBandwidth;
            }
            set
            {
                HttpFactory.DownloadBandwidth = value;
            }
        }

        void RefreshSwiftClient()
        {
            //Obtain a token/endpoint tuple using provided username and password
            JSONSysatiaFullStruct sysatiaDetails = _session.Request<JSONSysatiaFullStruct>(Dispatcher.Sysatia, "getSysatia", new { sysatiaId = _sysatia.Id }).CheckAnswer();


            // throw if sysatia account is not "ok"/"creation"
            if (sysatiaDetails.Status != SysatiaStatusEnum.OK && sysatiaDetails.Status != SysatiaStatusEnum.CREATION)
            {
                Log.Main.Warn("Account state is {0}", sysatiaDetails.Status);
                throw new LoginException("account is " + sysatiaDetails.Status, Translations.ACCOUNT_NOT_OK);
            }
            //User credentials
            Uri storageCredentialsUri = new Uri(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(sysatiaDetails.Credentials.Username)));
            // The credential username is Base64-encoded UTF-8 text holding the storage credentials
            // URI, so it is decoded before being parsed as a Uri; a bad encoding or URI throws
            // here.
            _credentials = new SwiftCredentialsHolder(this, storageCredentialsUri, sysatiaDetails.Credentials.Secret);

            // Trial offers get -1, meaning no fixed quota; every other offer must carry a numeric
            // quota string, or long.Parse throws.
            _quota = sysatiaDetails.Offer == SysatiaOfferEnum.Trial ? -1 : long.Parse(sysatiaDetails.Quota);
        }

        void UnprotectedInitializeContainers(SwiftClient c)
        {
            //Initialize container list
            var found = new Dictionary<string, SwiftContainer>();
            // GET on the account root with an empty path lists the account's containers.
            using (IHttpResponse response = c.RequestResponse("GET", string.Empty, new KeyValuePair<string, string>[] { JsonFormat }, null))
            {
                using (JsonTextReader reader = new JsonTextReader(new StreamReader(response.ResponseStream)))
                {

                    // ToDictionary keys by name, so the whole listing is indexed before pairing; a
                    // duplicate name would throw.
                    var containers = Serializer.Deserialize<List<SwiftContainer>>(reader).ToDictionary(cont => cont.Name);
                    foreach (var cont in containers.Values)
                    {
                        // Segment containers are never listed on their own; they are reached only
                        // through their base container.
                        if (cont.Name.EndsWith("_segments"))
                            continue;
                        //Is there a segment counterpart?
                        string segName = cont.Name + "_segments";
                        SwiftContainer segCounterpart;
                        // For example, "docs" plus "docs_segments" pairs the two, while "photos"
                        // with no counterpart gets one created through CreateSegmentContainer
                        // before it is cached.
                        if (containers.TryGetValue(segName, out segCounterpart))
                        {
                            cont.SegmentContainer = segCounterpart;
                        }
                        else //create counterpart
                        {
                            cont.CreateSegmentContainer(c);
                        }



                        found[cont.Name] = cont;
                    }


                }

            }

            // The new list replaces the old one whole, so concurrent calls never see it half built.
            _containers = found;
        }

        /// <summary>
        /// Tries the cache first. On a miss it reloads the whole container list once, so containers
        /// created elsewhere are found. It throws StorageError.ContainerMissing only if the name is
        /// still absent after the reload.
        /// </summary>
        SwiftContainer UnprotectedGetContainer(SwiftClient c, string name)
        {

            SwiftContainer cont;
            if (_containers.TryGetValue(name, out cont))
            {
                return cont;
            }

            //Refresh?
            this.UnprotectedInitializeContainers(c);

            if (!_containers.TryGetValue(name, out cont))
            {
                throw StorageError.ContainerMissing;
            }

            return cont;
        }

        /// <summary>
        /// Returns Swift objects unchanged. Any other IStorableObject is rebuilt against its Swift
        /// container, which may reload the container list or throw ContainerMissing.
        /// </summary>
        SwiftStorableObject UnprotectedAsSwiftStorableObject(SwiftClient c, IStorableObject obj)
        {
            SwiftStorableObject swiftStorableObject = obj as SwiftStorableObject;

            if (swiftStorableObject != null)
            {
                return swiftStorableObject;
            }


            //if a hash is provided but not recognized
            //we ignore it since it was probably generated in complete file mode
            //however we indicate it in exception logs
            SwiftObjectSegments segHash = obj.Hash as SwiftObjectSegments;
            // A hash that is not SwiftObjectSegments is dropped, so segHash is null, and it is
            // only logged.
            if (segHash == null && obj.Hash != null)
            {
                Log.Main.Warn("Ignore hash for {0} because it is of type {1}", obj.GetFullPath(), obj.GetType());
            }

            //directories handling
            string mimetype = obj.Folder ? "application/directory" : obj.MimeType;

            //create swift object from other object
            return new SwiftStorableObject(UnprotectedGetContainer(c, obj.IContainer.Name), obj.RelativePath, obj.Size, mimetype, segHash);

        }

        #region Interface Implementation
        public ICacheHelper CacheHelper { get; set; }

        /// <summary>
        /// Runs the download under ProtectSwiftCall, forwarding bandwidth events from the object to
        /// this account's BandwidthConsumed.
        /// </summary>
        public IDictionary<string, string> Get(System.IO.Stream stream, IStorableObject source, CancellationToken cancelToken, object target = null)
        {

            return ProtectSwiftCall(cancelToken, c =>
            {

                SwiftStorableObject dwnl = UnprotectedAsSwiftStorableObject(c, source);
                dwnl.BandwidthConsumed += this.ForwardBandwidthEvent;

                try
                {
                    return dwnl.Download(c, stream, target);
                }
                finally
                {
                    // Unsubscribing in finally keeps handlers from piling up on the same object
                    // when a LoginException makes ProtectSwiftCall run the lambda again.
                    dwnl.BandwidthConsumed -= this.ForwardBandwidthEvent;
                }
            });

        }




        public IHash DummyHash
        {
            get { return _dummyHash; }
        }

        /// <summary>
        /// Uploads under ProtectSwiftCall. Like Get, it relays the object's bandwidth events only
        /// for the length of the upload and detaches them in finally.
        /// </summary>
        public void Put(Stream stream, IStorableObject destination, CancellationToken cancelToken, object target = null, IDictionary<string, string> metadata = null)
        {
            ProtectSwiftCall(cancelToken, c =>
            {
                SwiftStorableObject store = UnprotectedAsSwiftStorableObject(c, destination);
                store.BandwidthConsumed += this.ForwardBandwidthEvent;
                try
                {
                    store.Upload(c, stream, target, metadata, CacheHelper);
                }
                finally
                {
                    store.BandwidthConsumed -= this.ForwardBandwidthEvent;
                }
            });
        }



        /// <summary>
        /// Resolves both ends to Swift objects inside the same protected call, then copies server
        /// side through dst.CopyFrom.
        /// </summary>
        public void Copy(IStorableObject source, IStorableObject destination, CancellationToken cancelToken, IDictionary<string, string> metadata = null)
        {

            ProtectSwiftCall(cancelToken, c =>
            {
                SwiftStorableObject src = UnprotectedAsSwiftStorableObject(c, source);
                SwiftStorableObject dst = UnprotectedAsSwiftStorableObject(c, destination);
                dst.CopyFrom(c, src, metadata, CacheHelper);
            });

        }

        public void Move(IStorableObject source, IStorableObject destination, CancellationToken cancelToken)
        {
            ProtectSwiftCall(cancelToken, c =>
            {
                SwiftStorableObject src = UnprotectedAsSwiftStorableObject(c, source);
                SwiftStorableObject dst = UnprotectedAsSwiftStorableObject(c, destination);
                src.Move(c, dst, CacheHelper);
            });

        }

        /// <summary>
        /// A directory is stored as an empty object; the conversion gives it the
        /// "application/directory" MIME type when the object is a folder.
        /// </summary>
        public void Mkdir(IStorableObject dir, CancellationToken cancelToken, IDictionary<string, string> metadata = null)
        {
            ProtectSwiftCall(cancelToken, c =>
            {
                var mem = new MemoryStream(0);
                SwiftStorableObject store = UnprotectedAsSwiftStorableObject(c, dir);
                store.Upload(c, mem, 0, metadata, CacheHelper);

            });
        }

        public void Delete(IStorableObject obj, CancellationToken cancelToken)
        {
            ProtectSwiftCall(cancelToken, c =>
            {
                UnprotectedAsSwiftStorableObject(c, obj).Delete(c, CacheHelper, true);
            });
        }

        public IEnumerable<IStorableObject> List(IStorableObject prefix, CancellationToken cancelToken, ICacheHelper helper, bool recursive = true, Func<string, bool> excludeFilter = null)
        {
            return ProtectSwiftCall(cancelToken, c =>
            {
                var cont = UnprotectedGetContainer(c, prefix.IContainer.Name);
                // An empty relative path becomes null, which lists the whole container rather than
                // a prefix.
                string path = string.IsNullOrEmpty(prefix.RelativePath) ? null : prefix.RelativePath;
                return cont.List(c, path, recursive, helper, excludeFilter);
            });
        }

        /// <summary>
        /// Overload that uses the account's own CacheHelper property.
        /// </summary>
        public IEnumerable<IStorableObject> List(IStorableObject prefix, CancellationToken cancelToken, bool recursive = true, Func<string, bool> excludeFilter = null)
        {
            return List(prefix, cancelToken, CacheHelper, recursive, excludeFilter);
        }

        /// <summary>
        /// Returns the refreshed Swift object when it exists and null when Refresh reports
        /// FileNotFound; every other StorageError propagates.
        /// </summary>
        public IStorableObject Exists(IStorableObject obj, CancellationToken cancelToken, IDictionary<string, string> metadata = null)
        {
            return ProtectSwiftCall(cancelToken, c =>
            {
                SwiftStorableObject swiftObj = UnprotectedAsSwiftStorableObject(c, obj);
                try
                {
                    swiftObj.Refresh(c, CacheHelper, metadata);
                }
                catch (StorageError e) when (e == StorageError.FileNotFound)
                {
                    return null;
                }
                return swiftObj;
            });
        }

        /// <summary>
        /// Reads only the cached dictionary, with no network call and no retry. The query captures
        /// whichever dictionary _containers holds when it is built, so a later reload does not
        /// change what it yields.
        /// </summary>
        public IEnumerable<IContainer> Containers(CancellationToken cancelToken)
        {
            return from p in _containers select p.Value;
        }

        public void CreateContainer(IContainer cont, CancellationToken cancelToken, IDictionary<string, string> metadata = null)
        {
            ProtectSwiftCall(cancelToken, c =>
            {
                // Adds the container to the cache only after Create succeeds on the server.
                SwiftContainer swiftCont = new SwiftContainer(cont.Name);
                swiftCont.Create(c, metadata);
                _containers[swiftCont.Name] = swiftCont;
            });


        }

        /// <summary>
        /// Deleting a container that does not exist counts as success. ContainerMissing is
        /// swallowed, other StorageErrors are rethrown, and the name is then dropped from the cache
        /// either way.
        /// </summary>
        public void DeleteContainer(IContainer cont, CancellationToken cancelToken)
        {
            ProtectSwiftCall(cancelToken, c =>
            {

                //Throws if not found
                try
                {
                    UnprotectedGetContainer(c, cont.Name).Delete(c);
                }
                catch (StorageError e)
                {
                    if (e != StorageError.ContainerMissing)
                    {
                        throw;
                    }
                }

                _containers.Remove(cont.Name);
            });

        }

        public ContainerStatistics GetContainerStatistics(IContainer container, CancellationToken cancelToken)
        {
            return ProtectSwiftCall(cancelToken, c =>
            {
                //Throws if not found
                SwiftContainer cont = UnprotectedGetContainer(c, container.Name);
                return cont.GetStatistics(c);
            });
        }

        public IDictionary<string, string> Metadata(IContainer container, CancellationToken cancelToken, bool useCache = true)
        {

            return ProtectSwiftCall(cancelToken, c =>
            {
                //Throws if not found
                SwiftContainer cont = UnprotectedGetContainer(c, container.Name);
                // useCache false, or no cached metadata, forces a server round trip through
                // RefreshMetadata.
                var meta = useCache ? cont.Metadata : null;
                if (meta == null)
                    meta = cont.RefreshMetadata(c);
                return meta;
            });
        }

        public void AddContainerMetadata(IContainer container, CancellationToken cancelToken, IDictionary<string, string> metadata)
        {


            ProtectSwiftCall(cancelToken, c => this.UnprotectedGetContainer(c, container.Name).AddMetadata(c, metadata));
        }

        public IHash ComputeHash(IStorableObject reference, Stream input, CancellationToken cancelToken)
        {

            return ProtectSwiftCall(cancelToken, c =>
            {

                // With a reference object, the segment lengths of its stored hash guide how the
                // input is split, so unchanged segments can match. A null reference gives no
                // lengths.
                var referenceSizes = reference == null ? Enumerable.Empty<long>() : from s in UnprotectedAsSwiftStorableObject(c, reference)._segments.Segments select s.Length;
                // Wrapping the input in CancellableStream lets hashing of a large stream stop on
                // the token.
                return new SwiftObjectSegments(SwiftSegmentHash.GenerateFromStream(new CancellableStream(input, cancelToken), referenceSizes));
            });

        }

        public IHash DeserializeHash(byte[] serialized)
        {
            return new SwiftObjectSegments(SwiftSegmentHash.DeserializeSequence(serialized));
        }

        public IEnumerable<IPublishUrl> GetAllPublications()
        {
            return _session.Request<List<JSONPublishUrl>>(Dispatcher.Sysatia, "getPublications", new { sysatiaId = _sysatia.Id }).CheckAnswer();
        }

        public IPublishUrl Publish(IStorableObject obj, string comment)
        {
            // The path is reduced to one leading slash with no trailing one ("a/b/" becomes
            // "/a/b") and escaped. Folders publish as a container resource and files as a file
            // object, always with public privileges.
            return _session.Request<JSONPublishUrl>(Dispatcher.Sysatia, "newPublication", new { sysatiaId = _sysatia.Id, fileResource = Uri.EscapeUriString('/' + obj.RelativePath.Trim('/')), containerName = obj.IContainer.Name, comment,
                    parameters = new JSONPublicationParameters { FileResourceType = obj.Folder ? ResourceTypeEnum.Container : ResourceTypeEnum.FileObject, Privileges = PublishModeEnum.Public } }).CheckAnswer();
        }

        public void Unpublish(IStorableObject obj)
        {
            _session.Request<JsonResponse<List<JSONPublishUrl>>>(Dispatcher.Sysatia, "deletePublication", new { sysatiaId = _sysatia.Id, fileResource = Uri.EscapeUriString('/' + obj.RelativePath.Trim('/')), containerName = obj.IContainer.Name }).CheckAnswer();
        }
        #endregion

        /// <summary>
        /// Copies the delegate to a local before testing it, so a handler removed between the null
        /// check and the call cannot cause a null invocation. It re-raises with this account as
        /// sender.
        /// </summary>
        void ForwardBandwidthEvent(object sender, BandwidthConsumedEventArgs e)
        {
            var del = this.BandwidthConsumed;
            if (del != null)
            {
                del(this, e);
            }
        }

        /// <summary>
        /// Runs action with a new client per attempt, up to nretries attempts, and returns its
        /// result; exceptions other than LoginException escape at once. With the default of 5,
        /// attempts at i = 5, 4 and 3 (above 5 / 2 = 2) always refresh the credentials after a
        /// LoginException, while i = 2 and 1 refresh only if the credentials are no longer alive.
        /// After the last failure it throws CANNOT_RECONNECT.
        /// </summary>
        internal T ProtectSwiftCall<T>(CancellationToken token, Func<SwiftClient, T> action, int nretries = 5)
        {
            for (int i = nretries; i > 0; --i)
            {
                try
                {
                    return action(_credentials.CreateClient(token));
                }
                catch (LoginException e)
                {

                    Log.Main.Warn("Got a session error, reconnect and retry: " + e);
                    // The lock serializes RefreshSwiftClient, so concurrent failing calls do not
                    // replace _credentials at the same time.
                    lock (this)
                    {
                        if (!_credentials.IsAlive || i > (nretries / 2))
                        {
                            RefreshSwiftClient();
                        }
                    }
                }
            }
            throw new LoginException("Too many connections attemps failed.", Translations.CANNOT_RECONNECT);
        }

        /// <summary>
        /// Void counterpart with the same retry and refresh schedule.
        /// </summary>
        internal void ProtectSwiftCall(CancellationToken token, Action<SwiftClient> action, int nretries = 5)
        {

            for (int i = nretries; i > 0; --i)
            {
                try
                {
                    action(_credentials.CreateClient(token));
                    return;
                }
                catch (LoginException e)
                {

                    Log.Main.Warn("Got a session error, reconnect and retry: " + e);

                    lock (this)
                    {
                        if (!_credentials.IsAlive || i > (nretries / 2))
                        {
                            RefreshSwiftClient();
                        }
                    }
                }
            }
            throw new LoginException("Too many connections attemps failed.", Translations.CANNOT_RECONNECT);
        }

        public AccountStatistics GetAccountStatistics(CancellationToken cancelToken)
        {
            return ProtectSwiftCall(cancelToken, c =>
            {

                // HEAD on the account root returns account-wide headers; First throws if
                // X-Account-Bytes-Used is missing, and the header is matched case-insensitively.
                using (var response = c.RequestResponse("HEAD", string.Empty, null, null))
                {
                    var used = response.Headers.First(h => h.Key.Equals("X-Account-Bytes-Used", StringComparison.OrdinalIgnoreCase));
                    // Pairs the used bytes with the quota from RefreshSwiftClient, which is -1 for
                    // trial offers.
                    return new AccountStatistics(long.Parse(used.Value), _quota);
                }
            });
        }

        public void ResendActicationEmail()
        {
            _session.Request<bool>(Dispatcher.Sysatia, "resendActivationEmail", new { sysatiaId = _sysatia.Id }).CheckAnswer();
        }


        public void Dispose()
        {
        }
    }
}
