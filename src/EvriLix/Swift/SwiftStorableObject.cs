/*
 * Represents one object in an HTTP object store reached through a SwiftClient, and reads, copies,
 * moves, deletes and uploads it in segments. State comes either from a JSON listing (name, bytes,
 * content_type, hash, last_modified), completed by FinishInitialization, or from HEAD or GET
 * headers applied by ParseHeaders. Both paths leave _segments holding the per-segment lengths and
 * MD5 hashes that Download checks. A segmented object is a zero-length manifest whose
 * X-Object-Manifest header names a container and prefix of segment objects, so delete and upload
 * change the manifest and its segments in a fixed order. An optional ICacheHelper stores segment
 * lists keyed by container, path and last-modified time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using Newtonsoft.Json;
using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Interface.Exceptions;
using Telmeria.Utility;

namespace Telmeria.EvriLix.Swift
{
    internal partial class SwiftStorableObject : Telmeria.Sysatia.Interface.IStorableObject
    {
        #region Constructors

        /// <summary>
        /// Leaves every member at its default. The JsonProperty members can be filled by
        /// Newtonsoft.Json, and FinishInitialization then sets _container and _segments.
        /// </summary>
        public SwiftStorableObject()
        {
        }

        /// <summary>
        /// When segments is null, _segments gets segments built from size alone by
        /// GenerateDummySegments. Move relies on this when it builds destination objects.
        /// </summary>
        public SwiftStorableObject(SwiftContainer cont, string path, long size, string mimeType, SwiftObjectSegments segments)
        {
            _container = cont;
            RelativePath = path;
            Size = size;
            MimeType = mimeType;
            _segments = segments ?? new SwiftObjectSegments(SwiftSegmentHash.GenerateDummySegments(size));
        }

        #endregion
        #region Events

        /// <summary>
        /// Raised by CopyStream once for each Read that returns bytes, carrying that byte count.
        /// Reads may return fewer bytes than the 32768-byte buffer, so the number of events depends
        /// on the stream.
        /// </summary>
        public event EventHandler<Telmeria.Sysatia.Interface.BandwidthConsumedEventArgs> BandwidthConsumed;

        #endregion
        #region Properties

        public Telmeria.Sysatia.Interface.IContainer IContainer
        {
            get { return _container; }
        }

        [JsonProperty(PropertyName = "name")]
        public string RelativePath { get; private set; }

        /// <summary>
        /// The segment list is also the object's hash, so comparing hashes compares every segment's
        /// length and digest.
        /// </summary>
        public Telmeria.Sysatia.Interface.IHash Hash
        {
            get { return _segments; }
        }

        [JsonProperty(PropertyName = "bytes")]
        public long Size { get; private set; }

        [JsonProperty(PropertyName = "content_type")]
        public string MimeType { get; private set; }

        /// <summary>
        /// Only an exact, case-sensitive match counts here, while Move and InternalDelete compare
        /// the HEAD Content-Type ignoring case.
        /// </summary>
        public bool Folder
        {
            get { return MimeType == "application/directory"; }
        }

        #endregion
        #region Attributes

        SwiftContainer _container;
        /// <summary>
        /// One entry per stored segment, or a single entry for an unsegmented object. Download
        /// skips verification when the list is empty or its first hash is null.
        /// </summary>
        internal SwiftObjectSegments _segments;

        #endregion
        #region Internal Properties

        /// <summary>
        /// Part of the cache key with container and path, so a cached segment list is found only
        /// while the object's Last-Modified is unchanged.
        /// </summary>
        [JsonProperty(PropertyName = "last_modified")]
        internal DateTime _lastModified { get; set; }

        #endregion
        #region Private Properties

        /// <summary>
        /// Hex digest from the listing or from an unquoted ETag, and null when the ETag is quoted.
        /// A null here gives a segment without a hash.
        /// </summary>
        [JsonProperty(PropertyName = "hash")]
        [JsonConverter(typeof(HexStringConverter))]
        private byte[] _rawHash { get; set; }

        /// <summary>
        /// Path used for every HTTP call on this object. For example, container docs and path
        /// a/b.txt give docs/a/b.txt.
        /// </summary>
        private string _resourceName
        {
            get { return IContainer.Name + '/' + RelativePath; }
        }

        #endregion
        #region Internal Methods

        /// <summary>
        /// A listed size of 0 for a non-folder may be a manifest with an empty body, so its real
        /// segments come from the cache or from Refresh, which issues a HEAD. With cached segments,
        /// Size becomes the sum of their lengths, so lengths 100, 100 and 40 give 240. Any other
        /// object becomes one segment of Size bytes with the listed hash.
        /// </summary>
        internal void FinishInitialization(SwiftClient c, SwiftContainer container, ICacheHelper cacheHelper)
        {
            _container = container;

            if (Size == 0 && MimeType != "application/directory")
            {
                SwiftObjectSegments cachedSegments = (cacheHelper == null) ? null : (cacheHelper.Get(container, RelativePath, _lastModified) as SwiftObjectSegments);
                if (cachedSegments == null)
                {
                    Refresh(c, cacheHelper);
                }
                else
                {
                    _segments = cachedSegments;
                    Size = cachedSegments.Segments.Sum(s => s.Length);
                }
            }
            else
            {
                _segments = new SwiftObjectSegments(new[] { new SwiftSegmentHash(Size, _rawHash) });
            }
        }

        #endregion
        #region Public methods

        /// <summary>
        /// Reloads state from a HEAD; a 404 surfaces as FileNotFound from ParseHeaders. Without a
        /// manifest header the object is a single segment. With one, the segments come from the
        /// cache when present, or else from listing the segment container, and are then cached.
        /// When metadata is given, the user metadata headers are copied into it.
        /// </summary>
        public void Refresh(SwiftClient c, ICacheHelper cacheHelper, IDictionary<string, string> metadata = null)
        {
            string manifest = null;

            ParseHeaders(c, cacheHelper, DoHead(c), out manifest, metadata);

            bool updateCache = false;
            if (manifest == null)
            {
                updateCache = (Size == 0); // Might be an old cached zero length file
                _segments = new SwiftObjectSegments(new[] { new SwiftSegmentHash(Size, _rawHash) });
            }
            else
            {
                SwiftObjectSegments cachedSegments = (cacheHelper == null) ? null : (cacheHelper.Get(_container, RelativePath, _lastModified) as SwiftObjectSegments);
                if (cachedSegments != null)
                {
                    _segments = cachedSegments;
                    // Returning here skips the cache write because the entry just read already
                    // matches this path and time.
                    return;
                }

                _segments = GetSegmentsHash(c, manifest).Item1;
                updateCache = true;
            }

            if (updateCache && cacheHelper != null)
            {
                cacheHelper.Put(_container, RelativePath, _lastModified, _segments);
            }
        }

        /// <summary>
        /// Header names are matched case-insensitively. The two metadata keys checked below set
        /// overriddenContentType, which is applied after the loop, so they override Content-Type
        /// whatever the header order. If ProcessSysatiaTags finds a leftover, it is deleted, any
        /// error is only logged, and the caller still gets FileNotFound. _segments is never touched
        /// here.
        /// </summary>
        private void ParseHeaders(SwiftClient c, ICacheHelper cacheHelper, IEnumerable<KeyValuePair<string, string>> headers, out string manifest, IDictionary<string, string> metadata)
        {
            if (headers == null)
            {
                throw StorageError.FileNotFound;
            }

            manifest = null;
            DateTime? serverDate = null;
            string overriddenContentType = null;

            foreach (var h in headers)
            {
                switch (h.Key.ToLowerInvariant())
                {
                    case "content-length":
                        // Int64.Parse throws for a non-numeric or out-of-range value, and the
                        // exception propagates to the caller.
                        Size = Int64.Parse(h.Value);
                        break;
                    case "content-type":
                        MimeType = h.Value;
                        break;
                    case "last-modified":
                        // AdjustToUniversal keeps _lastModified and the server date in UTC so
                        // their difference in ProcessSysatiaTags is not skewed by the local offset.
                        _lastModified = DateTime.Parse(h.Value, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
                        break;
                    case "date":
                        // Kept only for the upload timeout check in ProcessSysatiaTags.
                        serverDate = DateTime.Parse(h.Value, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
                        break;
                    case "etag":
                        _rawHash = (h.Value[0] == '"') ? null : HexStringConverter.HexStringToBytes(h.Value);
                        break;
                    case "x-object-manifest":
                        // Expected form is container/prefix, split at the first slash by
                        // GetSegmentsHash and InternalDelete.
                        manifest = h.Value;
                        break;
                    default:
                        if (h.Key.StartsWith("X-Object-Meta-", StringComparison.OrdinalIgnoreCase))
                        {
                            // Strips the prefix, so X-Object-Meta-Owner is stored under Owner, and
                            // a repeated key keeps the last value.
                            string s = h.Key.Substring("X-Object-Meta-".Length);
                            if (s.Equals("hubiccreating", StringComparison.OrdinalIgnoreCase))
                            {
                                overriddenContentType = "sysatia/uploading";
                            }
                            else if (s.Equals("hubicdeleting", StringComparison.OrdinalIgnoreCase))
                            {
                                overriddenContentType = "sysatia/deleting";
                            }

                            if (metadata != null)
                            {
                                metadata[s] = h.Value;
                            }
                        }
                        break;
                }
            }

            MimeType = overriddenContentType ?? MimeType;
            // Delete reads headers again with DoHead but does not parse them, so this call does
            // not re-enter ParseHeaders.
            if (ProcessSysatiaTags(serverDate))
            {
                try
                {
                    Delete(c, cacheHelper, true);
                }
                catch (Exception e)
                {
                    Log.Main.Error("Got exception while deleting leftover object {0}: {1}", this.GetFullPath(), e);
                }
                throw StorageError.FileNotFound;
            }
        }

        /// <summary>
        /// Splits the manifest only at the first slash. For example, segs/abc/12/ gives container
        /// segs and prefix abc/12/. It lists that container's segments under the prefix and returns
        /// them together with the container name, which MultiSegmentCreate uses for later deletes.
        /// </summary>
        private static Tuple<SwiftObjectSegments, string> GetSegmentsHash(SwiftClient c, string manifest)
        {
            string[] splitted = manifest.Split(new[] { '/' }, 2);
            var segments = new SwiftContainer(splitted[0]).GetSegments(c, splitted[1]);
            return new Tuple<SwiftObjectSegments, string>(new SwiftObjectSegments(segments), splitted[0]);
        }

        /// <summary>
        /// Returns true when the object is a leftover to delete. A deleting tag always counts. An
        /// uploading tag counts only once the server Date is at least FILE_CREATETAG_TIMEOUT past
        /// Last-Modified, and a missing Date counts as still in progress. An upload still in
        /// progress throws FileNotFound so it stays hidden, and any other type returns false.
        /// </summary>
        private bool ProcessSysatiaTags(DateTime? serverDate)
        {
            if (MimeType == "sysatia/deleting")
            {
                Log.Main.Info("The object {0} is being deleted, force the delete to finish.", this.GetFullPath());
            }
            else if (MimeType == "sysatia/uploading")
            {
                if (!serverDate.HasValue || (serverDate.Value - _lastModified < SwiftConstants.FILE_CREATETAG_TIMEOUT))
                {
                    // Hide all file uploading before timeout
                    Log.Main.Debug("Object {0} is marked as uploading since {1}: probably still in progress, skip it.", this.GetFullPath(), _lastModified);
                    throw StorageError.FileNotFound;
                }

                Log.Main.Info("Object {0} is marked as uploading since {1}: probably failed, delete it.", this.GetFullPath(), _lastModified);
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// GETs the object and applies the response headers again, so a tag set since the last HEAD
        /// still hides or removes it. With known hashes, StreamPiece limits each pass to one
        /// segment's length and the MD5 of that slice must match. A mismatch throws HashCheckFailed
        /// after that slice has already been written to destination. Returns the user metadata with
        /// the prefix stripped and keys compared case-insensitively.
        /// </summary>
        public IDictionary<string, string> Download(SwiftClient c, Stream destination, Object target)
        {
            using (IHttpResponse resp = c.RequestResponse("GET", _resourceName, null, null))
            {
                switch (resp.StatusCode)
                {
                    case 200: break;
                    case 404:
                        Log.Main.Warn("Got a {0} {1} while downloading {2}", resp.StatusCode, resp.StatusDescription, this.GetFullPath());
                        throw StorageError.FileNotFound;
                    default:
                        Log.Main.Error("Got a {0} {1} while downloading {2}", resp.StatusCode, resp.StatusDescription, this.GetFullPath());
                        throw new StorageError("Got unexpected HTTP status: " + resp.StatusCode);
                }

                // double check
                string manifest = null;
                // The null cache helper means that a leftover deleted from here does not have its
                // cache entry cleared.
                ParseHeaders(c, null, resp.Headers, out manifest, null);

                using (var source = resp.ResponseStream)
                {
                    if (_segments.Segments.Count == 0 || _segments.Segments[0].Hash == null)
                    {
                        // File has been truncated to 0 size
                        CopyStream(source, destination, Telmeria.Sysatia.Interface.Channel.Download, target);
                    }
                    else
                    {
                        for (int i = 0, imax = _segments.Segments.Count; i < imax; i++)
                        {
                            var segment = _segments.Segments[i];
                            using (StreamPiece sp = new StreamPiece(source, segment.Length))
                            using (HashStreamWrapper hsw = new HashStreamWrapper(sp, MD5.Create()))
                            {
                                CopyStream(hsw, destination, Telmeria.Sysatia.Interface.Channel.Download, target);
                                // Compares the stored digest with the MD5 computed over exactly
                                // this segment's bytes.
                                if (!segment.Hash.SequenceEqual(hsw.GetHash()))
                                {
                                    Log.Main.Warn("Hash checking failed for {0} on segment {1}", this.GetFullPath(), i);
                                    throw StorageError.HashCheckFailed;
                                }
                            }
                        }
                    }
                }

                return resp.Headers.Where(h => h.Key.StartsWith("X-Object-Meta-", StringComparison.OrdinalIgnoreCase)).ToDictionary(h => h.Key.Substring("X-Object-Meta-".Length), h => h.Value, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// A 404 on the source HEAD becomes FileNotFound. Otherwise the fetched headers are handed
        /// to InternalCopyFrom.
        /// </summary>
        public void CopyFrom(SwiftClient c, SwiftStorableObject source, IDictionary<string, string> metadata, ICacheHelper cacheHelper)
        {
            var headers = source.DoHead(c);
            if (headers == null)
            {
                throw StorageError.FileNotFound;
            }

            InternalCopyFrom(c, source, metadata, cacheHelper, headers);
        }

        /// <summary>
        /// Moves by copying and then deleting. For a folder, each listed object is copied to the
        /// matching path under dest and deleted, with subfolders deleted only after all listed
        /// files. The folder itself is copied last and deleted with FailIfChildren, so anything
        /// still left under it aborts the delete. For example, moving a to b maps a/x/y.txt to b +
        /// /x/y.txt, giving b/x/y.txt.
        /// </summary>
        public void Move(SwiftClient c, SwiftStorableObject dest, ICacheHelper cacheHelper)
        {
            var sourceHeaders = DoHead(c);
            if (sourceHeaders == null)
            {
                throw StorageError.FileNotFound;
            }

            if (SwiftUtils.GetHeaderOrDefault(sourceHeaders, "Content-Type").Equals("application/directory", StringComparison.InvariantCultureIgnoreCase))
            {
                // Is a directory: Recursive move

                var foldersToDelete = new List<Tuple<SwiftStorableObject, IEnumerable<KeyValuePair<string, string>>>>();

                // Will delete content first
                foreach (var obj in _container.List(c, RelativePath, true, cacheHelper))
                {
                    // Each child's headers are read once and reused for both its copy and its
                    // delete.
                    var currentHeaders = obj.DoHead(c);

                    // Create dest object
                    var destPath = dest.RelativePath + obj.RelativePath.Substring(RelativePath.Length);
                    var destObj = new SwiftStorableObject(dest._container, destPath, obj.Size, obj.MimeType, null);
                    destObj.InternalCopyFrom(c, obj, null, cacheHelper, currentHeaders);

                    // Delete current object (directory will be deleted last)
                    if (obj.Folder)
                    {
                        // Folders are deferred so that their contents are already gone when they
                        // are deleted.
                        foldersToDelete.Add(new Tuple<SwiftStorableObject, IEnumerable<KeyValuePair<string, string>>>(obj, currentHeaders));
                    }
                    else
                    {
                        obj.InternalDelete(c, cacheHelper, currentHeaders, RecurseStrategy.NonRecursive);
                    }
                }

                foreach (var folder in foldersToDelete)
                {
                    folder.Item1.InternalDelete(c, cacheHelper, folder.Item2, RecurseStrategy.NonRecursive);
                }
            }

            // Create dest object
            dest.InternalCopyFrom(c, this, null, cacheHelper, sourceHeaders);

            // Now delete source object
            InternalDelete(c, cacheHelper, sourceHeaders, RecurseStrategy.FailIfChildren);
        }

        /// <summary>
        /// A 404 on HEAD counts as already deleted and returns quietly. With recursive false, a
        /// folder object is removed without touching its children.
        /// </summary>
        public void Delete(SwiftClient c, ICacheHelper cacheHelper, bool recursive = true)
        {
            // Check type
            var headers = DoHead(c);
            if (headers == null)
            {
                return;
            }

            InternalDelete(c, cacheHelper, headers, recursive ? RecurseStrategy.Recursive : RecurseStrategy.NonRecursive);
        }

        #endregion
        #region Private methods

        /// <summary>
        /// Recursive deletes the listed children first, NonRecursive deletes only this object, and
        /// FailIfChildren throws if the folder listing is not empty.
        /// </summary>
        private enum RecurseStrategy
        {
            Recursive,
            NonRecursive,
            FailIfChildren,
        }

        /// <summary>
        /// Works from headers the caller already fetched. For a folder, a strategy other than
        /// NonRecursive lists its children and deletes them in reverse listing order, each with its
        /// own HEAD and NonRecursive. The cache entry is dropped before any server call. A plain
        /// object needs one DELETE; a manifest object needs the steps below.
        /// </summary>
        private void InternalDelete(SwiftClient c, ICacheHelper cacheHelper, IEnumerable<KeyValuePair<string, string>> headers, RecurseStrategy recurse)
        {
            if ((recurse != RecurseStrategy.NonRecursive)
             && SwiftUtils.GetHeaderOrDefault(headers, "Content-Type").Equals("application/directory", StringComparison.InvariantCultureIgnoreCase))
            {
                var children = _container.List(c, this.RelativePath, true, cacheHelper);
                if (recurse == RecurseStrategy.FailIfChildren && children.Any())
                {
                    throw new Sysatia.Interface.Exceptions.StorageError("Folder contains unexpected children.");
                }

                foreach (var sw in children.Reverse())
                {
                    sw.InternalDelete(c, cacheHelper, sw.DoHead(c), RecurseStrategy.NonRecursive);
                }
            }

            if (cacheHelper != null)
            {
                cacheHelper.Delete(_container, this.RelativePath);
            }

            string manifestHeader = SwiftUtils.GetHeaderOrDefault(headers, "X-Object-Manifest");
            if (string.IsNullOrEmpty(manifestHeader))
            {
                // Simple Delete
                using (IHttpResponse resp = c.RequestResponse("DELETE", _resourceName))
                {
                    CheckDeleteResponse(resp);
                }
            }
            else
            {
                // Retrieve segments before deleting the manifest
                var splitted = manifestHeader.Split(new[] { '/' }, 2);
                // Listed before the manifest is rewritten, so the segment names are still known.
                var oldSegments = new SwiftContainer(splitted[0]).GetSegments(c, splitted[1]).ToList();

                // Trick to keep the object available while we delete it
                var headersForEmptyObject = new[] {
                                                    new KeyValuePair<string, string>("Content-Length", "0"),
                                                    new KeyValuePair<string, string>("X-Object-Manifest", manifestHeader),
                                                    new KeyValuePair<string, string>("Content-Type", "sysatia/deleting")
                                                };

                // The deleting type means that a later ParseHeaders on this object has
                // ProcessSysatiaTags finish the delete if this run stops partway.
                using (IHttpResponse resp = c.RequestResponse("PUT", _resourceName, null, headersForEmptyObject))
                {
                    CheckUploadResponse(resp);
                }

                foreach (var seg in oldSegments)
                {
                    using (IHttpResponse resp = c.RequestResponse("DELETE", splitted[0] + '/' + seg._objectName, null, null))
                    {
                        // With throwException false, a failed segment delete is only logged and
                        // the remaining segments are still attempted.
                        CheckDeleteResponse(resp, false);
                    }
                }

                using (IHttpResponse resp = c.RequestResponse("DELETE", _resourceName, null, null))
                {
                    CheckDeleteResponse(resp);
                }
            }
        }

        /// <summary>
        /// Returns the manifest's Last-Modified from the final PUT. It PUTs an empty manifest
        /// tagged uploading and then walks the local segments by index. A remote segment at that
        /// index is reused when it compares equal and has the expected name; otherwise it is
        /// deleted and segmentWriter is called. Surplus remote segments are deleted. Finally the
        /// manifest is PUT again with the caller's headers plus the length and prefix, without the
        /// uploading tag.
        /// </summary>
        private DateTime MultiSegmentCreate(SwiftClient c, IEnumerable<KeyValuePair<string, string>> manifestHeaders, Action<string, SwiftSegmentHash, int> segmentWriter, Action<string, SwiftSegmentHash, int> onSegmentReuse)
        {
            Log.Main.Debug("Going to upload {0} into {1} segments.", this.GetFullPath(), _segments.Segments.Count);

            // First check what is already on the remote
            var headers = DoHead(c);
            // A non-null prefix means a manifest already exists, so its segments are candidates
            // for reuse.
            string prefix = headers?.GetHeaderOrDefault("X-Object-Manifest");

            SwiftObjectSegments remoteSegments = null;
            string finalSegmentContainer = null;
            if (prefix != null)
            {
                // It's a large object: get the current headers
                var h = GetSegmentsHash(c, prefix);
                remoteSegments = h.Item1;
                finalSegmentContainer = h.Item2;
            }
            else
            {
                // It's a small object: There is no Segment at all.
                remoteSegments = new SwiftObjectSegments(Enumerable.Empty<SwiftSegmentHash>());
                finalSegmentContainer = _container.SegmentContainer.Name;
                // The new prefix is made of the segment container, a fresh GUID, a whole-seconds
                // timestamp and the size, and it ends in a slash. Segment names are this prefix
                // plus the index.
                prefix = $"{_container.SegmentContainer.Name}/{Guid.NewGuid()}/{(long)(DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0).ToLocalTime()).TotalSeconds}/{Size}/";
            }

            // Now, create the manifest (this is an empty file)
            var tmpHeaders = new[] {
                                    new KeyValuePair<string, string>("Content-Length", "0"),
                                    new KeyValuePair<string, string>("X-Object-Manifest", prefix), // update prefix so that we can safely upload small segments
                                };

            // Concat is deferred, so the combined headers are only enumerated by the final PUT.
            manifestHeaders = manifestHeaders.Concat(tmpHeaders);
            IEnumerable<KeyValuePair<string, string>> headerCreatingTag = tmpHeaders.Concat(new[] { new KeyValuePair<string, string>("Content-Type", "sysatia/uploading") });
            // While tagged uploading, readers going through ParseHeaders get FileNotFound until
            // the timeout passes, after which the object is treated as a failed upload and
            // deleted.
            using (IHttpResponse resp = c.RequestResponse("PUT", _resourceName, null, headerCreatingTag))
            {
                CheckUploadResponse(resp);
            }

            // Now, one by one
            for (int i = 0, imax = _segments.Segments.Count; i < imax; i++)
            {
                var sourceSeg = _segments.Segments[i];
                var remoteSeg = (i < remoteSegments.Segments.Count) ? remoteSegments.Segments[i] : null;
                // D8 pads the index to eight digits, so index 12 gives 00000012 and names sort in
                // index order.
                string objectName = prefix + i.ToString("D8");

                // Easy one
                if (sourceSeg.Equals(remoteSeg) && objectName == $"{_container.SegmentContainer.Name}/{remoteSeg._objectName}")
                {
                    Log.Main.Debug("Segment {0}/{1} for {2} is already on remote ({3}), reuse it", i + 1, imax, this.GetFullPath(), remoteSeg._objectName);
                    onSegmentReuse?.Invoke(objectName, sourceSeg, i);
                    continue;
                }

                // Drop the remote one if it does not match
                if (remoteSeg != null)
                {
                    Log.Main.Debug("Segment {0}/{1} for {2} exists but does not match ({3}), delete it", i + 1, imax, this.GetFullPath(), remoteSeg._objectName);
                    // The response status is not checked, so a failed delete does not stop the
                    // upload.
                    using (c.RequestResponse("DELETE", finalSegmentContainer + '/' + remoteSeg._objectName))
                    {
                    }
                }

                Log.Main.Debug("Write segment {0}/{1} for {2} as {3}", i + 1, imax, this.GetFullPath(), objectName);
                // Do caller stuff
                segmentWriter(objectName, sourceSeg, i);
            }

            // Remove spare segments
            for (int i = _segments.Segments.Count, imax = remoteSegments.Segments.Count; i < imax; i++)
            {
                var remoteSeg = remoteSegments.Segments[i];
                Log.Main.Debug("Delete unneeded segment {0} for {1} ({2}).", i + 1, this.GetFullPath(), remoteSeg._objectName);
                using (c.RequestResponse("DELETE", finalSegmentContainer + '/' + remoteSeg._objectName))
                {
                }
            }

            // Update Mainifest
            DateTime serverDate;
            using (IHttpResponse resp = c.RequestResponse("PUT", _resourceName, null, manifestHeaders))
            {
                CheckUploadResponse(resp);
                // GetHeader is used here rather than GetHeaderOrDefault, and its result is parsed
                // with DateTime.Parse.
                serverDate = DateTime.Parse(SwiftUtils.GetHeader(resp.Headers, "Last-Modified"));
            }

            return serverDate;
        }

        #endregion
        #region Check Response

        /// <summary>
        /// Only 201 Created counts as success. Each listed failure status is logged and mapped to a
        /// specific storage or network error, and any other status becomes a generic StorageError.
        /// </summary>
        private void CheckUploadResponse(IHttpResponse resp)
        {
            switch (resp.StatusCode)
            {
                case 201: return;

                case 404:
                    Log.Main.Warn("Got a {0} {1} while uploading {2}", resp.StatusCode, resp.StatusDescription, this.GetFullPath());
                    throw StorageError.FileNotFound;

                case 408:
                    Log.Main.Warn("Got a {0} {1} while uploading {2}", resp.StatusCode, resp.StatusDescription, this.GetFullPath());
                    throw NetworkError.TimeoutError;

                case 411:
                    Log.Main.Error("Got a {0} {1} while uploading {2}", resp.StatusCode, resp.StatusDescription, this.GetFullPath());
                    throw StorageError.IncorrectSize;

                case 422:
                case 499:
                    Log.Main.Warn("Got a {0} {1} while uploading {2}", resp.StatusCode, resp.StatusDescription, this.GetFullPath());
                    throw StorageError.HashCheckFailed;

                case 507:
                    Log.Main.Warn("Got a {0} {1} while uploading {2}", resp.StatusCode, resp.StatusDescription, this.GetFullPath());
                    throw StorageError.QuotaExceeded;

                default:
                    Log.Main.Error("Got a {0} {1} while uploading {2}", resp.StatusCode, resp.StatusDescription, this.GetFullPath());
                    throw new StorageError("Got unexpected HTTP status: " + resp.StatusCode);
            }
        }

        /// <summary>
        /// 204 and 404 both count as success, so deleting something already gone is not an error.
        /// With throwException false, other statuses are only logged.
        /// </summary>
        private void CheckDeleteResponse(IHttpResponse resp, bool throwException = true)
        {
            switch (resp.StatusCode)
            {
                case 204:
                case 404: break;
                default:
                    Log.Main.Error("Got a {0} {1} while deleting {2}", resp.StatusCode, resp.StatusDescription, this.GetFullPath());
                    if (throwException)
                    {
                        throw new StorageError("Got unexpected HTTP status: " + resp.StatusCode);
                    }
                    break;
            }
        }

        #endregion
        #region Operations

        /// <summary>
        /// Loops until Read returns 0. Each chunk is written before the event fires, so listeners
        /// only count bytes already delivered.
        /// </summary>
        private void CopyStream(Stream from, Stream to, Telmeria.Sysatia.Interface.Channel c, Object target)
        {
            var buffer = new byte[32768];
            int r;

            while ((r = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                to.Write(buffer, 0, r);
                RaiseBandwidthConsumed(target, r, c);
            }
        }

        /// <summary>
        /// Returns the headers on 200 or 204 and null on 404, which callers treat as a missing
        /// object. Any other status is logged and thrown.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> DoHead(SwiftClient c)
        {
            using (IHttpRequest req = c.Request("HEAD", _resourceName))
            {
                using (IHttpResponse resp = req.GetResponse())
                {
                    switch (resp.StatusCode)
                    {
                        case 200:
                        case 204:
                            return resp.Headers;
                        case 404:
                            return null;
                        default:
                            Log.Main.Error("Got a {0} {1} while HEADing {2}", resp.StatusCode, resp.StatusDescription, this.GetFullPath());
                            throw new StorageError("Got unexpected HTTP status: " + resp.StatusCode);
                    }
                }
            }
        }

        /// <summary>
        /// The sender is this object, and target and channel pass through unchanged from the
        /// Download caller.
        /// </summary>
        private void RaiseBandwidthConsumed(object target, long bytes, Telmeria.Sysatia.Interface.Channel c)
        {
            if (BandwidthConsumed != null)
            {
                BandwidthConsumed(this, new Telmeria.Sysatia.Interface.BandwidthConsumedEventArgs(target, bytes, c));
            }
        }

        #endregion
    }
}
