/*
 * Checks the segment rules without a server: the record layout of a segment list, cutting a stream
 * at reference sizes, placeholder segments for a given size, and order-sensitive equality of
 * segment lists. Test segments are built from a length and an MD5 of a seed, so each seed gives
 * its own 16-byte hash.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Telmeria.EvriLix.Swift;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The segment rules that uploads, downloads and hash comparisons rest on; no server needed.
    /// </summary>
    public class SegmentTests
    {
        const long MiB = 1024 * 1024;

        static SwiftSegmentHash Segment(long length, int seed)
        {
            // The MD5 of the seed's four bytes gives a fixed 16-byte hash, so equal seeds give
            // equal segments.
            return new SwiftSegmentHash(length, MD5.HashData(BitConverter.GetBytes(seed)));
        }

        [Fact]
        public void RecordsAreReadBackAndBadOnesRefused()
        {
            // The list includes a zero-length segment and one of exactly 5 GiB, both accepted.
            var hash = new SwiftObjectSegments(new[] { Segment(10, 1), Segment(5 * 1024 * MiB, 2), Segment(0, 3) });
            byte[] data = hash.Serialize();
            // Each record takes 28 bytes (an 8-byte length, a 4-byte hash size of 16, then 16 hash
            // bytes, the layout Services.Segmented writes), so three segments give 84.
            Assert.Equal(3 * 28, data.Length);
            Assert.Equal(hash, new SwiftObjectSegments(SwiftSegmentHash.DeserializeSequence(data)));

            // A record cut inside its hash, and a segment over 5 GiB.
            Assert.Throws<FormatException>(() => SwiftSegmentHash.DeserializeSequence(data.Take(20).ToArray()).ToList());
            // A single segment one byte over 5 GiB is refused when read back.
            byte[] oversized = new SwiftSegmentHash(5 * 1024 * MiB + 1, new byte[16]).Serialize();
            // ToList reads the whole sequence inside the assertion, so an error raised during
            // enumeration is caught there.
            Assert.Throws<FormatException>(() => SwiftSegmentHash.DeserializeSequence(oversized).ToList());
        }

        [Fact]
        public void StreamIsCutAtTheReferenceSizes()
        {
            byte[] data = Services.Data(100);
            // References 30, 5 and 40 over 100 bytes give segments of 30 and 5; the last reference
            // does not stop the cut at 40 but takes the remaining 65 bytes.
            var segments = SwiftSegmentHash.GenerateFromStream(new MemoryStream(data), new long[] { 30, 5, 40 }).ToList();
            Assert.Equal(new long[] { 30, 5, 65 }, segments.Select(s => s.Length));
            // The third segment hashes bytes 35 to 99, after the first two segments.
            Assert.Equal(MD5.HashData(data.Skip(35).ToArray()), segments[2].Hash);

            // The last reference is raised to 100 MiB, so a longer file is not cut there.
            var big = SwiftSegmentHash.GenerateFromStream(new MemoryStream(new byte[101 * MiB]), new long[] { 10 }).ToList();
            // 101 MiB with a single reference of 10 gives one 100 MiB segment and a 1 MiB rest.
            Assert.Equal(new[] { 100 * MiB, MiB }, big.Select(s => s.Length));

            // An empty stream still yields exactly one segment, with length 0 and the MD5 of no
            // bytes.
            var empty = SwiftSegmentHash.GenerateFromStream(new MemoryStream(), new long[] { 30, 5 }).Single();
            Assert.Equal(0, empty.Length);
            Assert.Equal(MD5.HashData(new byte[0]), empty.Hash);
        }

        [Fact]
        public void DummySegmentsAreAtMost100MiB()
        {
            // Placeholder segments fill the size in 100 MiB steps: 250 MiB gives 100, 100 and 50,
            // and exactly 100 MiB gives one segment.
            Assert.Equal(new[] { 100 * MiB, 100 * MiB, 50 * MiB }, SwiftSegmentHash.GenerateDummySegments(250 * MiB).Select(s => s.Length));
            Assert.Equal(new[] { 100 * MiB }, SwiftSegmentHash.GenerateDummySegments(100 * MiB).Select(s => s.Length));
            // A size of zero gives one segment with no hash.
            Assert.Null(SwiftSegmentHash.GenerateDummySegments(0).Single().Hash);
        }

        [Fact]
        public void SegmentListsCompareInOrder()
        {
            var a = new SwiftObjectSegments(new[] { Segment(10, 1), Segment(20, 2) });
            var same = new SwiftObjectSegments(new[] { Segment(10, 1), Segment(20, 2) });
            Assert.Equal(a, same);
            Assert.Equal(a.GetHashCode(), same.GetHashCode());
            // The same segments in another order, a different hash or a shorter list all make the
            // lists unequal.
            Assert.NotEqual(a, new SwiftObjectSegments(new[] { Segment(20, 2), Segment(10, 1) }));
            Assert.NotEqual(a, new SwiftObjectSegments(new[] { Segment(10, 1), Segment(20, 3) }));
            Assert.NotEqual(a, new SwiftObjectSegments(new[] { Segment(10, 1) }));
        }
    }
}
