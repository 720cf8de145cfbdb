/*
 * Exercises file and folder storage in the container "files": upload and checked download,
 * multi-segment large objects, refused uploads, copy, move, folder creation with metadata,
 * deletion, listing and hash computation. Multi-segment uploads come from Services.Segmented,
 * which builds segment records and restores them as a hash, so that Put cuts the data at those
 * lengths. xUnit makes a new instance for each test, so each test gets its own account.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Telmeria.EvriLix.Swift;
using Telmeria.Sysatia.Interface;
using Telmeria.Sysatia.Interface.Exceptions;
using Xunit;
using static Backend.Tests.Services;

namespace Backend.Tests
{
    /// <summary>
    /// Files and folders in one account's container "files"; large objects are made of small
    /// segments through a restored hash.
    /// </summary>
    public class StorageTests
    {
        /// <summary>
        /// Initialized per test instance, so objects left by one test never appear in another
        /// test's listings.
        /// </summary>
        readonly IAccount _account = NewAccount();

        /// <summary>
        /// Lists under the prefix and returns relative paths in the order the account yields them;
        /// recursion and exclusion are passed straight to List.
        /// </summary>
        string[] Paths(string prefix, bool recursive = true, System.Func<string, bool> exclude = null)
        {
            return _account.List(new Item("files", prefix), None, recursive, exclude).Select(o => o.RelativePath).ToArray();
        }

        [Fact]
        public void OneSegmentUploadIsDownloadedChecked()
        {
            var data = Data(3000);
            var item = Put(_account, "a.bin", data);
            // Data uploaded with its own computed hash comes back byte for byte.
            Assert.Equal(data, Get(_account, item));

            // A known hash that the content does not match fails the download.
            var stale = new Item("files", "a.bin", 3000, _account.ComputeHash(null, new MemoryStream(Data(3000, 2)), None));
            // The item claims the hash of other data of the same size, and Get rejects the content
            // with HashCheckFailed.
            Assert.Same(StorageError.HashCheckFailed, Assert.Throws<StorageError>(() => Get(_account, stale)));
        }

        [Fact]
        public void SeveralSegmentUploadIsOneLargeObject()
        {
            var data = Data(10000);
            // Lengths 4000 and 4000 over 10000 bytes leave a last segment of 2000, so three
            // segments in all.
            var hash = Segmented(_account, data, 4000, 4000);
            var item = new Item("files", "big.bin", data.Length, hash);
            _account.Put(new MemoryStream(data), item, None);

            var found = _account.Exists(new Item("files", "big.bin"), None);
            Assert.Equal(10000, found.Size);
            // Both Exists and List report the same segment hash that was uploaded, so the stored
            // object keeps its segment list.
            Assert.Equal(hash, found.Hash);
            Assert.Equal(hash, _account.List(new Item("files", ""), None).Single().Hash);
            Assert.Equal(data, Get(_account, item));

            // Uploaded again with its last segment changed: the segments already there are kept.
            Data(2000, 2).CopyTo(data, 8000);
            // Only bytes 8000 to 9999 changed, so only the third segment's hash differs.
            hash = Segmented(_account, data, 4000, 4000);
            _account.Put(new MemoryStream(data), new Item("files", "big.bin", data.Length, hash), None);
            Assert.Equal(data, Get(_account, new Item("files", "big.bin", data.Length, hash)));
        }

        [Fact]
        public void UploadWithAWrongHashIsRefusedAndHidden()
        {
            var data = Data(6000);
            var wrong = _account.ComputeHash(null, new MemoryStream(Data(6000, 2)), None);
            // A one-segment upload whose hash belongs to other data is refused and leaves no
            // visible object.
            Assert.Same(StorageError.HashCheckFailed, Assert.Throws<StorageError>(() => _account.Put(new MemoryStream(data), new Item("files", "one.bin", 6000, wrong), None)));
            Assert.Null(_account.Exists(new Item("files", "one.bin"), None));

            // The second segment is refused: the manifest stays marked as uploading.
            var segments = Segmented(_account, data.Take(3000).Concat(Data(3000, 2)).ToArray(), 3000);
            // The hash matches only the first 3000 bytes, so the second segment fails, and Exists
            // still returns null for the unfinished object.
            Assert.Same(StorageError.HashCheckFailed, Assert.Throws<StorageError>(() => _account.Put(new MemoryStream(data), new Item("files", "two.bin", 6000, segments), None)));
            Assert.Null(_account.Exists(new Item("files", "two.bin"), None));
        }

        [Fact]
        public void CopiesStandAlone()
        {
            var small = Data(500);
            var large = Data(7000);
            Put(_account, "small.bin", small);
            // One length of 3000 over 7000 bytes gives two segments, 3000 and 4000.
            _account.Put(new MemoryStream(large), new Item("files", "large.bin", large.Length, Segmented(_account, large, 3000)), None);

            _account.Copy(new Item("files", "small.bin"), new Item("files", "copy/small.bin"), None);
            _account.Copy(new Item("files", "large.bin"), new Item("files", "copy/large.bin"), None);
            // Removing the source after copying shows that each copy does not depend on the
            // original.
            _account.Delete(new Item("files", "large.bin"), None);

            Assert.Equal(small, Get(_account, new Item("files", "copy/small.bin")));
            var copy = _account.Exists(new Item("files", "copy/large.bin"), None);
            // The cast exposes the segment list: the copy still has the same two segments as its
            // source.
            Assert.Equal(2, ((Telmeria.EvriLix.Swift.SwiftObjectSegments) copy.Hash).Segments.Count);
            Assert.Equal(large, Get(_account, copy));
        }

        [Fact]
        public void MoveTakesFilesAndFolders()
        {
            var data = Data(800);
            Put(_account, "f.txt", data);
            _account.Move(new Item("files", "f.txt"), new Item("files", "g.txt"), None);
            Assert.Null(_account.Exists(new Item("files", "f.txt"), None));
            Assert.Equal(data, Get(_account, new Item("files", "g.txt")));

            _account.Mkdir(new Item("files", "dir", folder: true), None);
            _account.Mkdir(new Item("files", "dir/sub", folder: true), None);
            Put(_account, "dir/sub/h.txt", data);
            // Moving a folder takes its subfolder and the file inside with it.
            _account.Move(new Item("files", "dir", folder: true), new Item("files", "moved", folder: true), None);
            // The recursive listing returns folders as entries too, each followed by its content.
            Assert.Equal(new[] { "g.txt", "moved", "moved/sub", "moved/sub/h.txt" }, Paths(""));
            Assert.True(_account.Exists(new Item("files", "moved/sub"), None).Folder);
        }

        [Fact]
        public void FolderIsMadeWithItsMetadata()
        {
            _account.Mkdir(new Item("files", "photos", folder: true), None, new Dictionary<string, string> { { "Owner", "ann" } });
            var metadata = new Dictionary<string, string>();
            // Exists fills the given dictionary with the object's metadata, keys in lower case.
            var folder = _account.Exists(new Item("files", "photos"), None, metadata);
            Assert.True(folder.Folder);
            Assert.Equal("ann", metadata["owner"]);
        }

        [Fact]
        public void DeleteTakesSegmentsAndChildren()
        {
            var large = Data(5000);
            // 5000 bytes cut at 2000 and 2000 give three segments, the last of 1000.
            _account.Put(new MemoryStream(large), new Item("files", "large.bin", large.Length, Segmented(_account, large, 2000, 2000)), None);
            _account.Mkdir(new Item("files", "d", folder: true), None);
            Put(_account, "d/a.txt", Data(10));
            // The path "d/e" is never made as a folder; the file is put there directly.
            Put(_account, "d/e/b.txt", Data(20));

            _account.Delete(new Item("files", "large.bin"), None);
            // Deleting the folder also removes its files, including the one under d/e.
            _account.Delete(new Item("files", "d", folder: true), None);
            Assert.Empty(Paths(""));
            // The container's statistics count its segments too.
            Assert.Equal(0, _account.GetContainerStatistics(new Container("files"), None).BytesUsed);

            // Without recursion only the folder itself goes.
            _account.Mkdir(new Item("files", "k", folder: true), None);
            Put(_account, "k/c.txt", Data(10));
            // The cast reaches the Swift object's own Delete, whose last argument turns recursion
            // off.
            var folder = (SwiftStorableObject) _account.Exists(new Item("files", "k"), None);
            ((SysatiaSwiftAccount) _account).ProtectSwiftCall(None, c => folder.Delete(c, null, false));
            // Only the folder entry "k" is gone; its file stays and is still listed.
            Assert.Equal(new[] { "k/c.txt" }, Paths(""));
        }

        [Fact]
        public void ListFollowsPrefixDepthAndExclusion()
        {
            _account.Mkdir(new Item("files", "d", folder: true), None);
            _account.Mkdir(new Item("files", "d/e", folder: true), None);
            foreach (string path in new[] { "a", "d/b", "d/e/c", "d/f", "d0" })
            {
                Put(_account, path, Data(10));
            }

            // The recursive listing places "d0" after everything under "d".
            Assert.Equal(new[] { "a", "d", "d/b", "d/e", "d/e/c", "d/f", "d0" }, Paths(""));
            Assert.Equal(new[] { "a", "d", "d0" }, Paths("", false));
            // Prefix "d" is taken as a folder, so "d0" is not included.
            Assert.Equal(new[] { "d/b", "d/e", "d/f" }, Paths("d", false));
            // An excluded folder takes its content with it, and the listing goes on after it.
            Assert.Equal(new[] { "a", "d", "d/b", "d/f", "d0" }, Paths("", true, p => p == "d/e"));
            // Excluding "d" drops its whole subtree, while "d0" is still listed.
            Assert.Equal(new[] { "a", "d0" }, Paths("", true, p => p == "d"));

            // A full page of 10000 entries, one of them a subdirectory, is followed by the next.
            Parallel.For(0, 10000, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i => _account.Mkdir(new Item("files", "many/" + i.ToString("D5"), folder: true), None));
            // The file makes many/00000 a folder with content, which the non-recursive listing
            // must not descend into.
            Put(_account, "many/00000/x", Data(10));
            // A non-recursive listing must return exactly the 10000 folders.
            Assert.Equal(10000, Paths("many", false).Length);
        }

        [Fact]
        public void HashIsComputedOnTheReferenceSegmentsAndRestored()
        {
            var data = Data(9000);
            var reference = new Item("files", "ref.bin", data.Length, Segmented(_account, data, 2000, 3000));
            // With a reference item the hash is cut at its segments, 2000, 3000 and the remaining
            // 4000, so it equals the reference hash.
            var hash = _account.ComputeHash(reference, new MemoryStream(data), None);
            Assert.Equal(reference.Hash, hash);
            // Serializing and restoring the hash gives an equal hash.
            Assert.Equal(hash, _account.DeserializeHash(hash.Serialize()));
            // The hash size is the sum of its segments: 2000 + 3000 + 4000 = 9000.
            Assert.Equal(9000, hash.Size);
        }
    }
}
