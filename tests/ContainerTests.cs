/*
 * Follows one container through its life on a fresh account: creation with metadata, duplicate
 * refusal, added metadata, statistics after an upload, lookups running alongside a failing reload,
 * and deletion once it is emptied. Errors are compared with Assert.Same, so each StorageError case
 * is expected to be one shared instance.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Telmeria.Sysatia.Interface.Exceptions;
using Xunit;
using static Backend.Tests.Services;

namespace Backend.Tests
{
    public class ContainerTests
    {
        [Fact]
        public void ContainerLivesWithItsMetadataAndStatistics()
        {
            var account = NewAccount();
            var photos = new Container("photos");
            account.CreateContainer(photos, None, new Dictionary<string, string> { { "Color", "blue" } });
            // Names are sorted before comparing because the listing order is not relied on.
            Assert.Equal(new[] { "files", "photos" }, account.Containers(None).Select(c => c.Name).OrderBy(n => n));
            Assert.Same(StorageError.ContainerAlreadyExists, Assert.Throws<StorageError>(() => account.CreateContainer(photos, None)));

            account.AddContainerMetadata(photos, None, new Dictionary<string, string> { { "Size", "big" } });
            var metadata = account.Metadata(photos, None);
            // The keys were given as "Color" and "Size" but are read back in lower case.
            Assert.Equal("blue", metadata["color"]);
            Assert.Equal("big", metadata["size"]);

            var item = Put(account, "p.jpg", Data(1234), "photos");
            var statistics = account.GetContainerStatistics(photos, None);
            Assert.Equal(1, statistics.ObjectCount);
            Assert.Equal(1234, statistics.BytesUsed);

            // A call that reloads the list for a missing container leaves the others in view.
            var reload = Task.Run(() =>
            {
                for (int i = 0; i < 100; i++)
                {
                    Assert.Throws<StorageError>(() => account.Exists(new Item("missing", "x"), None));
                }
            });
            // While the background task keeps failing on the missing container, this thread keeps
            // reading the list and the item; any read that sees a partial list fails the test.
            while (!reload.IsCompleted)
            {
                Assert.Equal(new[] { "files", "photos" }, account.Containers(None).Select(c => c.Name).OrderBy(n => n));
                Assert.NotNull(account.Exists(item, None));
            }
            // Wait rethrows any assertion failure raised inside the background task.
            reload.Wait();

            // A container that still holds an object cannot be deleted, so the object is removed
            // first.
            Assert.Same(StorageError.ContanierNotEmpty, Assert.Throws<StorageError>(() => account.DeleteContainer(photos, None)));
            account.Delete(item, None);
            account.DeleteContainer(photos, None);
            Assert.Equal(new[] { "files" }, account.Containers(None).Select(c => c.Name));
            // Once deleted, the container's metadata call fails with ContainerMissing.
            Assert.Same(StorageError.ContainerMissing, Assert.Throws<StorageError>(() => account.Metadata(photos, None)));
        }
    }
}
