/*
 * Describes one object segment by its byte length and optional MD5 hash, either read from a Swift
 * JSON listing or computed locally. Records serialize to a compact binary form and back, and they
 * produce the headers for uploading a segment or having the server copy one. They are generated
 * either by hashing a stream in pieces that follow earlier reference sizes and then 100 MiB each,
 * or from a size alone, without hashes.
 */
#region Statements

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Interface.Exceptions;
using Newtonsoft.Json;

#endregion

namespace Telmeria.EvriLix.Swift
{
    internal class SwiftSegmentHash
    {
        /// <summary>
        /// Filled from the listing's "name" field; GetSegments uses it as the paging marker.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        internal string _objectName;

        public SwiftSegmentHash(long length, byte[] hash)
        {
            Length = length;
            Hash = hash;
        }

        [JsonProperty(PropertyName = "bytes")]
        public long Length { get; private set; }

        [JsonProperty(PropertyName = "hash")]
        [JsonConverter(typeof(HexStringConverter))]
        public byte[] Hash { get; private set; }

        /// <summary>
        /// Writes 8 bytes of length, 4 bytes of hash length and then the hash, in BitConverter's
        /// platform byte order. A 16-byte MD5 gives a 28-byte record.
        /// </summary>
        public byte[] Serialize()
        {
            byte[] lenBytes = BitConverter.GetBytes(Length);
            byte[] hashLenBytes = BitConverter.GetBytes(Hash.Length);
            return lenBytes.Concat(hashLenBytes).Concat(Hash).ToArray();
        }

        /// <summary>
        /// Reads one record starting at offset and moves offset past it, so repeated calls walk a
        /// concatenated sequence.
        /// </summary>
        public static SwiftSegmentHash Deserialize(byte[] data, ref int offset)
        {
            long segSize = BitConverter.ToInt64(data, offset);
            // Rejects negative sizes and sizes above 5 GiB (5 × 1024³ bytes).
            if (segSize < 0 || segSize > 5368709120L)
            {
                throw new FormatException("Wrong segment size");
            }

            offset += 8;
            int hashLen = BitConverter.ToInt32(data, offset);
            if (hashLen > data.Length - offset)
            {
                throw new FormatException("Too long segment hash");
            }

            byte[] hash = new byte[hashLen];
            offset += 4;
            Array.Copy(data, offset, hash, 0, hashLen);
            offset += hashLen;
            return new SwiftSegmentHash(segSize, hash);
        }

        public IEnumerable<KeyValuePair<string, string>> MakeUploadHeaders()
        {
            // The Etag carries the hex MD5 so the upload can be checked against it. A segment
            // without a hash sends only Content-Length.
            KeyValuePair<string, string> lenHeader = new KeyValuePair<string, string>("Content-Length", Length.ToString());
            return Hash == null
                ? new[] {lenHeader}
                : new[] {lenHeader, new KeyValuePair<string, string>("Etag", HexStringConverter.BytesToHexString(Hash))};
        }

        public IEnumerable<KeyValuePair<string, string>> MakeCopyHeaders(string srcContainer, string srcObj)
        {
            KeyValuePair<string, string> lenHeader = new KeyValuePair<string, string>("Content-Length", "0");
            // An empty PUT with X-Copy-From "/container/object" has the server copy the source.
            // The Etag is added when the hash is known.
            KeyValuePair<string, string> copyHeader = new KeyValuePair<string, string>("X-Copy-From", '/' + srcContainer + '/' + srcObj);

            return Hash == null
                ? new KeyValuePair<string, string>[] {lenHeader, copyHeader}
                : new[]
                    {
                        lenHeader, copyHeader,
                        new KeyValuePair<string, string>("Etag", HexStringConverter.BytesToHexString(Hash))
                    };
        }

        public static IEnumerable<SwiftSegmentHash> DeserializeSequence(byte[] data)
        {
            int offset = 0;
            // Stops only when offset reaches the end exactly. A trailing piece shorter than a
            // length field makes BitConverter throw.
            while (offset < data.Length)
            {
                yield return Deserialize(data, ref offset);
            }
        }

        /// <summary>
        /// Lazily hashes the stream segment by segment. Sizes come from referenceSizes first, with
        /// a final one below 100 MiB (100 × 1024² bytes) raised to 100 MiB, and then 100 MiB each
        /// until the stream ends. Example: 250 MiB with references [30 MiB, 60 MiB] gives 30, 100,
        /// 100 and 20 MiB.
        /// </summary>
        public static IEnumerable<SwiftSegmentHash> GenerateFromStream(Stream input, IEnumerable<long> referenceSizes)
        {
            bool segmentGenerated = false;
            List<long> referenceSizesList = referenceSizes.ToList();
            if (referenceSizesList.Count > 0 && referenceSizesList[referenceSizesList.Count - 1] < 104857600L)
            {
                referenceSizesList[referenceSizesList.Count - 1] = 104857600L;
            }

            foreach (long refSegmentSize in referenceSizesList.Concat(Enumerable.Repeat(104857600L, Int32.MaxValue)))
            {
                using (var md5 = new MD5CryptoServiceProvider())
                {
                    byte[] buffer = new byte[1024];
                    long length = refSegmentSize;
                    long totalRead = 0;
                    // Read may return fewer bytes than asked, so the loop continues until the
                    // segment size is reached or the stream returns 0.
                    while (length > 0)
                    {
                        int nread = input.Read(buffer, 0, (int) Math.Min(length, 1024));
                        if (nread == 0)
                        {
                            break;
                        }

                        md5.TransformBlock(buffer, 0, nread, buffer, 0);
                        length -= nread;
                        totalRead += nread;
                    }

                    // Finalizing the transform makes md5.Hash available.
                    md5.TransformFinalBlock(buffer, 0, 0);

                    // Only generate the segment id the elements where non empty or if no valid segment has already been generated.
                    // By "empty element", I mean that the reference size where 0 or that the reference size was larger than the actual file content.
                    if (totalRead > 0 || !segmentGenerated)
                    {
                        // An empty stream still yields one zero-length segment carrying the MD5 of
                        // no data.
                        yield return new SwiftSegmentHash(totalRead, md5.Hash);
                    }
                    else
                    {
                        // when we don't read anything and we already generate a segment, it means that the refSegmentSize was larger than the file size.
                        break;
                    }

                    segmentGenerated = true;
                }
            }
        }

        /// <summary>
        /// Yields size-only segments without hashes. A size of 0 gives one empty segment, 250 MiB
        /// gives 100, 100 and 50 MiB, and exactly 200 MiB gives 100 and 100 with no empty tail.
        /// </summary>
        public static IEnumerable<SwiftSegmentHash> GenerateDummySegments(long size)
        {
            if (0 == size)
            {
                yield return new SwiftSegmentHash(0, null);
            }

            while (size > 104857600L)
            {
                yield return new SwiftSegmentHash(104857600L, null);
                size -= 104857600L;
            }

            if (size > 0)
            {
                yield return new SwiftSegmentHash(size, null);
            }
        }

        #region Equality Operator

        /// <summary>
        /// Equal when the lengths match and the hashes are both null, the same array, or equal byte
        /// for byte.
        /// </summary>
        public override bool Equals(object obj)
        {
            SwiftSegmentHash other = obj as SwiftSegmentHash;
            return other != null &&
                   Length == other.Length &&
                   (Hash == other.Hash || (Hash != null && other.Hash != null && Hash.SequenceEqual(other.Hash)));
        }

        public override int GetHashCode()
        {
            // Takes the CRC32 of the hash bytes, so equal hashes held in different arrays hash
            // alike, as Equals requires.
            int result = 391 + Length.GetHashCode();
            if (Hash != null)
            {
                result = result * 23 + (int) Crc32.Compute(Hash);
            }

            return result;
        }

        #endregion
    }
}
