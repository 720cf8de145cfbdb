using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Telmeria.Sysatia.Interface;
using Telmeria.Utility;

namespace Telmeria.EvriLix.Swift
{
    internal partial class SwiftStorableObject
    {
        #region Public methods

        /// <summary>
        /// One segment is a single PUT of the object; several go through MultiSegmentCreate, each
        /// segment read from the next bytes of the input, and the cache gets the new segments.
        /// </summary>
        public void Upload(SwiftClient c, Stream input, Object target, IDictionary<string, string> metadata, ICacheHelper cacheHelper)
        {
            var headers = new[] { new KeyValuePair<string, string>("Content-Type", MimeType) }
                .Concat(MakeMetadataHeaders(metadata));

            if (_segments.Segments.Count <= 1)
            {
                var segment = _segments.Segments.FirstOrDefault() ?? new SwiftSegmentHash(Size, null);
                UploadSegment(c, _resourceName, segment.MakeUploadHeaders().Concat(headers), input, segment.Length, target);
                return;
            }

            DateTime serverDate = MultiSegmentCreate(c, headers,
                (objectName, segment, i) => UploadSegment(c, objectName, segment.MakeUploadHeaders(), input, segment.Length, target),
                (objectName, segment, i) => new StreamPiece(input, segment.Length).CopyTo(Stream.Null));

            if (cacheHelper != null)
            {
                cacheHelper.Put(_container, RelativePath, serverDate, _segments);
            }
        }

        #endregion
        #region Private methods

        private static IEnumerable<KeyValuePair<string, string>> MakeMetadataHeaders(IDictionary<string, string> metadata)
        {
            return (metadata ?? new Dictionary<string, string>()).Select(m => new KeyValuePair<string, string>("X-Object-Meta-" + m.Key, m.Value));
        }

        private void UploadSegment(SwiftClient c, string resource, IEnumerable<KeyValuePair<string, string>> headers, Stream input, long length, Object target)
        {
            using (IHttpRequest req = c.Request("PUT", resource, null, headers))
            {
                using (Stream body = req.GetRequestStream())
                {
                    CopyStream(new StreamPiece(input, length), body, Channel.Upload, target);
                }

                using (IHttpResponse resp = req.GetResponse())
                {
                    CheckUploadResponse(resp);
                }
            }
        }

        /// <summary>
        /// A plain source is copied by one PUT with X-Copy-From; a large one segment by segment on
        /// the server, then its manifest is written with the source's content type.
        /// </summary>
        private void InternalCopyFrom(SwiftClient c, SwiftStorableObject source, IDictionary<string, string> metadata, ICacheHelper cacheHelper, IEnumerable<KeyValuePair<string, string>> sourceHeaders)
        {
            var metaHeaders = MakeMetadataHeaders(metadata);
            string manifest = SwiftUtils.GetHeaderOrDefault(sourceHeaders, "X-Object-Manifest");
            if (manifest == null)
            {
                var headers = new SwiftSegmentHash(0, null).MakeCopyHeaders(source._container.Name, source.RelativePath).Concat(metaHeaders);
                using (IHttpResponse resp = c.RequestResponse("PUT", _resourceName, null, headers))
                {
                    CheckUploadResponse(resp);
                }

                return;
            }

            var sourceSegments = GetSegmentsHash(c, manifest);
            _segments = sourceSegments.Item1;

            var manifestHeaders = new[] { new KeyValuePair<string, string>("Content-Type", SwiftUtils.GetHeaderOrDefault(sourceHeaders, "Content-Type")) }.Concat(metaHeaders);
            DateTime serverDate = MultiSegmentCreate(c, manifestHeaders,
                (objectName, segment, i) =>
                {
                    using (IHttpResponse resp = c.RequestResponse("PUT", objectName, null, segment.MakeCopyHeaders(sourceSegments.Item2, segment._objectName)))
                    {
                        CheckUploadResponse(resp);
                    }
                },
                null);

            if (cacheHelper != null)
            {
                cacheHelper.Put(_container, RelativePath, serverDate, _segments);
            }
        }

        #endregion
    }
}
