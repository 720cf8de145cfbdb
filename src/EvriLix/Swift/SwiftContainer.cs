/*
 * Models a Swift container and its companion "_segments" container, listing, creating, deleting
 * and inspecting them through a SwiftClient. Listings page through the JSON object list 10000
 * entries at a time, using the last name seen as the marker for the next request and stopping at
 * the first short page. StreamDeserialize pulls entries lazily from each open response. Create
 * makes the main container and then its segment container, and Delete and GetStatistics also act
 * on that segment container when SegmentContainer is set. HTTP status codes are mapped onto
 * StorageError values after a warning or error is logged.
 */
#region Statements

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Interface.Exceptions;
using Telmeria.Utility;
using Newtonsoft.Json;

#endregion

namespace Telmeria.EvriLix.Swift
{
    internal class SwiftContainer : IContainer
    {
        /// <summary>
        /// Set by CreateSegmentContainer. When it is set, Delete removes this container after the
        /// main one and GetStatistics adds its byte count.
        /// </summary>
        internal SwiftContainer SegmentContainer;

        public SwiftContainer()
        {
        }

        public SwiftContainer(string name)
        {
            this.Name = name;
        }

        #region Access methods

        /// <summary>
        /// Filled from the "name" field of a JSON container entry.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; private set; }

        public Dictionary<string, string> Metadata { get; private set; }

        /// <summary>
        /// Lazily yields the segment records whose names start with segmentPrefix, in listing
        /// order. Each page's response is disposed before the next one is requested, and stopping
        /// the enumeration early disposes the open response.
        /// </summary>
        public IEnumerable<SwiftSegmentHash> GetSegments(SwiftClient c, string segmentPrefix)
        {
            string lastItem = null;
            for (;;)
            {
                int count = 0;
                // Sent as a recursive listing, so no delimiter is added. segmentPrefix is passed
                // as it is, without the '/' that List appends.
                using (IHttpResponse resp = c.RequestResponse(
                    "GET",
                    this.Name,
                    MakeQuery(segmentPrefix, true, lastItem, 10000, "json")))
                {
                    using (StreamReader reader = new StreamReader(resp.ResponseStream))
                    using (JsonTextReader jsonReader = new JsonTextReader(reader))
                    {
                        foreach (var seg in StreamDeserialize<SwiftSegmentHash>(SysatiaSwiftAccount.Serializer, jsonReader))
                        {
                            // The raw object name becomes the marker, so the next page starts
                            // after it.
                            lastItem = seg._objectName;
                            ++count;
                            yield return seg;
                        }
                    }
                }

                // A page of exactly 10000 entries may be the last one; in that case one more
                // request returns an empty page and ends the loop. For example, 20000 segments
                // take three requests.
                if (count != 10000)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Rejects nothing, so no entry is filtered out when the caller gives no filter.
        /// </summary>
        private static readonly Func<string, bool> DefaultFilter = p => false;

        /// <summary>
        /// Lazily yields the objects under prefix, or in the whole container when prefix is null.
        /// It drops entries the filter rejects and everything below an excluded folder, and
        /// completes each object with FinishInitialization before returning it.
        /// </summary>
        public IEnumerable<SwiftStorableObject> List(
            SwiftClient c,
            string prefix = null,
            bool recursive = true,
            ICacheHelper cacheHelper = null,
            Func<string, bool> excludeFilter = null)
        {
            // Holds the "path/" prefixes of excluded folders. This relies on the listing arriving
            // in ordinal name order, so that an excluded folder's children come right after it.
            var filterStack = new Stack<string>();
            string lastItem = null;
            excludeFilter = excludeFilter ?? DefaultFilter;
            for (;;)
            {
                int count = 0;
                // A non-null prefix gets a trailing '/', so "docs" matches "docs/x" but not
                // "docs2". A non-recursive listing also sends the '/' delimiter.
                using (IHttpResponse resp = c.RequestResponse(
                    "GET",
                    this.Name,
                    MakeQuery(prefix == null ? null : prefix + '/', recursive, lastItem, 10000, "json")))
                {
                    using (StreamReader reader = new StreamReader(resp.ResponseStream))
                    using (JsonTextReader jsonReader = new JsonTextReader(reader))
                    {
                        foreach (var obj in StreamDeserialize<SwiftStorableObject>(SysatiaSwiftAccount.Serializer, jsonReader))
                        {
                            // Every entry counts toward the page size, so that a page holding
                            // entries with no path, such as the subdirectories of a non-recursive
                            // listing, does not look short and stop paging early.
                            ++count;
                            // An entry with no relative path is dropped without moving the marker.
                            if (null == obj.RelativePath)
                            {
                                continue;
                            }

                            // The marker advances for excluded entries too.
                            lastItem = obj.RelativePath;

                            // An excluded file is simply dropped. An excluded folder also pushes
                            // its prefix, so that its children are skipped.
                            if (excludeFilter(obj.RelativePath))
                            {
                                if (obj.Folder)
                                {
                                    filterStack.Push(obj.RelativePath + '/');
                                }
                            }
                            else
                            {
                                bool doYield = true;
                                // Trace: excluded folder "a" pushes "a/". Then "a/x" starts with
                                // "a/" and is skipped, while "b" sorts after "a/", so the prefix
                                // is popped and "b" is yielded. An entry that sorts before the top
                                // prefix leaves the stack unchanged.
                                while (filterStack.Count > 0)
                                {
                                    if (obj.RelativePath.StartsWith(filterStack.Peek(), StringComparison.Ordinal))
                                    {
                                        doYield = false;
                                        break;
                                    }

                                    if (StringComparer.Ordinal.Compare(obj.RelativePath, filterStack.Peek()) > 0)
                                    {
                                        filterStack.Pop();
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }

                                if (doYield)
                                {
                                    try
                                    {
                                        obj.FinishInitialization(c, this, cacheHelper);
                                    }
                                    catch (StorageError e)
                                    {
                                        // An object removed between the listing and its
                                        // initialization is skipped. Any other storage error ends
                                        // the enumeration by propagating.
                                        if (e == StorageError.FileNotFound)
                                        {
                                            Log.Main.Debug(
                                                "Skip file {0} because it does not exist anymore.",
                                                obj.GetFullPath());

                                            doYield = false;
                                        }
                                        else
                                        {
                                            throw;
                                        }
                                    }
                                }

                                if (doYield)
                                {
                                    yield return obj;
                                }
                            }
                        }
                    }
                }

                // Same stop rule as in GetSegments: only a full page of 10000 entries leads to
                // another request with the marker.
                if (count != 10000)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Builds the listing query. An empty prefix, marker or format is left out, and limit is
        /// always sent. When recursive is false, the "/" delimiter makes the server group deeper
        /// names into subdirectory entries instead of listing them.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> MakeQuery(
            string prefix,
            bool recursive,
            string marker,
            int limit,
            string format)
        {
            // A capacity of 5 fits the largest number of parameters that can be added.
            var q = new List<KeyValuePair<string, string>>(5);
            if (!string.IsNullOrEmpty(prefix))
            {
                q.Add(new KeyValuePair<string, string>("prefix", prefix));
            }

            if (!recursive)
            {
                q.Add(new KeyValuePair<string, string>("delimiter", "/"));
            }

            if (!string.IsNullOrEmpty(marker))
            {
                q.Add(new KeyValuePair<string, string>("marker", marker));
            }

            if (!string.IsNullOrEmpty(format))
            {
                q.Add(new KeyValuePair<string, string>("format", format));
            }

            q.Add(new KeyValuePair<string, string>("limit", limit.ToString()));
            return q;
        }

        #endregion

        /// <summary>
        /// Creates the container, sending the metadata as X-Container-Meta- headers, and then
        /// creates its segment container. Any status other than 201 throws before the segment
        /// container is attempted.
        /// </summary>
        public void Create(SwiftClient c, IDictionary<string, string> metadata)
        {
            // Content-Length is 0 because the PUT carries no body.
            IEnumerable<KeyValuePair<string, string>> headers = new KeyValuePair<string, string>[] {new KeyValuePair<string, string>("Content-Length", "0")};
            if (null != metadata)
            {
                headers = Enumerable.Concat(headers, metadata.Select(m => new KeyValuePair<string, string>("X-Container-Meta-" + m.Key, m.Value)));
            }

            using (IHttpResponse resp = c.RequestResponse("PUT", this.Name, headers: headers))
            {
                switch (resp.StatusCode)
                {
                    case 201:
                        break;
                    // A 202 answer is taken to mean the container already exists. Create fails on
                    // it, while CreateSegmentContainer accepts the same code.
                    case 202:
                        Log.Main.Warn(
                            "Got a {0} {1} while creating {2}",
                            resp.StatusCode,
                            resp.StatusDescription,
                            this.Name);

                        throw StorageError.ContainerAlreadyExists;
                    case 507:
                        Log.Main.Warn(
                            "Got a {0} {1} while adding meta to {2}",
                            resp.StatusCode,
                            resp.StatusDescription,
                            this.Name);

                        throw StorageError.QuotaExceeded;
                    default:
                        Log.Main.Error(
                            "Got a {0} {1} while creating {2}",
                            resp.StatusCode,
                            resp.StatusDescription,
                            this.Name);

                        throw new StorageError("Got unexpected HTTP status: " + resp.StatusCode);
                }
            }

            // Reached only after a 201, so SegmentContainer stays unset when creation fails.
            CreateSegmentContainer(c);
        }

        /// <summary>
        /// Creates "&lt;Name&gt;_segments", e.g. "photos_segments" for "photos", and points
        /// SegmentContainer at it. Both 201 and 202 count as success, so calling this on an
        /// existing segment container still sets the field.
        /// </summary>
        internal void CreateSegmentContainer(SwiftClient c)
        {
            IEnumerable<KeyValuePair<string, string>> headers = new[] {new KeyValuePair<string, string>("Content-Length", "0")};
            string segContainer = this.Name + "_segments";
            using (IHttpResponse resp = c.RequestResponse("PUT", segContainer, headers: headers))
            {
                switch (resp.StatusCode)
                {
                    case 201: // Created
                    case 202: // Accepted
                        break;
                    case 507: // Insufficient Storage
                        Log.Main.Warn(
                            "Got a {0} {1} while adding meta to {2}",
                            resp.StatusCode,
                            resp.StatusDescription,
                            this.Name);

                        throw StorageError.QuotaExceeded;
                    default:
                        Log.Main.Error(
                            "Got a {0} {1} while creating {2}",
                            resp.StatusCode,
                            resp.StatusDescription,
                            this.Name);

                        throw new StorageError("Got unexpected HTTP status: " + resp.StatusCode);
                }

                // The new container has no SegmentContainer of its own, so Delete and
                // GetStatistics recurse only one level.
                this.SegmentContainer = new SwiftContainer(segContainer);
            }
        }

        /// <summary>
        /// Deletes the container and then its segment container. A 404 counts as success, so
        /// deleting a missing container does not throw.
        /// </summary>
        public void Delete(SwiftClient c)
        {
            using (IHttpResponse resp = c.RequestResponse("DELETE", this.Name))
            {
                switch (resp.StatusCode)
                {
                    case 204:
                    case 404:
                        break;
                    // A 409 means the container still holds objects; the throw also leaves the
                    // segment container in place.
                    case 409:
                        Log.Main.Warn(
                            "Got a {0} {1} while deleting {2}",
                            resp.StatusCode,
                            resp.StatusDescription,
                            this.Name);

                        throw StorageError.ContanierNotEmpty;
                    default:
                        Log.Main.Error(
                            "Got a {0} {1} while deleting {2}",
                            resp.StatusCode,
                            resp.StatusDescription,
                            this.Name);

                        throw new StorageError("Got unexpected HTTP status: " + resp.StatusCode);
                }
            }

            if (null != SegmentContainer)
            {
                SegmentContainer.Delete(c);
            }
        }

        /// <summary>
        /// Reads the metadata with a HEAD request. The "X-Container-Meta-" prefix is matched
        /// case-insensitively and stripped, so "X-Container-Meta-Owner: x" becomes Owner = x.
        /// </summary>
        public Dictionary<string, string> RefreshMetadata(SwiftClient c)
        {
            return DoHead(c)
                .Where(p => p.Key.StartsWith("X-Container-Meta-", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(p => p.Key.Substring("X-Container-Meta-".Length), p => p.Value);
        }

        /// <summary>
        /// Posts the metadata as X-Container-Meta- headers. Unlike in Create, metadata must not be
        /// null here.
        /// </summary>
        public void AddMetadata(SwiftClient c, IDictionary<string, string> metadata)
        {
            IEnumerable<KeyValuePair<string, string>> headers = Enumerable.Concat(
                new[] {new KeyValuePair<string, string>("Content-Length", "0")},
                metadata.Select(p => new KeyValuePair<string, string>("X-Container-Meta-" + p.Key, p.Value)));
            using (IHttpResponse resp = c.RequestResponse("POST", Name, headers: headers))
            {
                switch (resp.StatusCode)
                {
                    case 204:
                        break;
                    case 404:
                        Log.Main.Warn(
                            "Got a {0} {1} while adding meta to {2}",
                            resp.StatusCode,
                            resp.StatusDescription,
                            this.Name);

                        throw StorageError.ContainerMissing;
                    case 507:
                        Log.Main.Warn(
                            "Got a {0} {1} while adding meta to {2}",
                            resp.StatusCode,
                            resp.StatusDescription,
                            this.Name);

                        throw StorageError.QuotaExceeded;
                    default:
                        Log.Main.Error(
                            "Got a {0} {1} while deleting {2}",
                            resp.StatusCode,
                            resp.StatusDescription,
                            this.Name);

                        throw new StorageError("Got unexpected HTTP status: " + resp.StatusCode);
                }
            }
        }

        /// <summary>
        /// The object count comes from this container alone, while bytes used adds the segment
        /// container's total. For example, a count of 3 with 100 bytes, plus 500 segment bytes,
        /// gives (3, 600). If either header is absent, First throws.
        /// </summary>
        public ContainerStatistics GetStatistics(SwiftClient c)
        {
            // The segment container is queried first, so an error from it surfaces before this
            // container's HEAD is sent.
            long segSize = (SegmentContainer == null) ? 0L : SegmentContainer.GetStatistics(c).BytesUsed;
            IEnumerable<KeyValuePair<string, string>> r = DoHead(c);
            return new ContainerStatistics(
                long.Parse(
                    r.First(p => p.Key.Equals("X-Container-Object-Count", StringComparison.OrdinalIgnoreCase)).Value),
                segSize +
                long.Parse(r.First(p => p.Key.Equals("X-Container-Bytes-Used", StringComparison.OrdinalIgnoreCase))
                    .Value));
        }

        /// <summary>
        /// Sends a HEAD request and returns the response headers on 200 or 204; a 404 becomes
        /// ContainerMissing.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> DoHead(SwiftClient c)
        {
            using (IHttpResponse resp = c.RequestResponse("HEAD", this.Name))
            {
                switch (resp.StatusCode)
                {
                    case 200:
                    case 204:
                        return resp.Headers;
                    case 404:
                        Log.Main.Warn(
                            "Got a {0} {1} while HEADing {2}",
                            resp.StatusCode,
                            resp.StatusDescription,
                            this.Name);

                        throw StorageError.ContainerMissing;
                    default:
                        Log.Main.Error(
                            "Got a {0} {1} while deleting {2}",
                            resp.StatusCode,
                            resp.StatusDescription,
                            this.Name);

                        throw new StorageError("Got unexpected HTTP status: " + resp.StatusCode);
                }
            }
        }

        /// <summary>
        /// Lazily deserializes each top-level JSON object from the reader, such as each element of
        /// a listing array, and skips tokens that do not start an object, like the opening bracket.
        /// Deserialize leaves the reader at the object's end, so nested objects are not visited
        /// again.
        /// </summary>
        public static IEnumerable<T> StreamDeserialize<T>(JsonSerializer s, JsonReader reader)
        {
            while (reader.Read())
            {
                if (reader.TokenType != JsonToken.StartObject)
                {
                    continue;
                }

                yield return s.Deserialize<T>(reader);
            }
        }
    }
}
