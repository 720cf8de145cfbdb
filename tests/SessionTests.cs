/*
 * Tests that change state shared by every account: one wipes the storage tokens and checks that a
 * download still succeeds, the other sets bandwidth limits and checks both the transfer time and
 * the byte counts reported through events. The "alone" collection turns off parallel runs, so
 * these changes cannot slow down or break other tests.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Telmeria.Sysatia.Interface;
using Xunit;
using static Backend.Tests.Services;

namespace Backend.Tests
{
    /// <summary>
    /// Tests that change what every account shares (storage tokens, bandwidth limits) run alone.
    /// </summary>
    [CollectionDefinition("alone", DisableParallelization = true)]
    public class Alone
    {
    }

    /// <summary>
    /// Ties the class to the "alone" collection defined above, so it runs with parallelization off.
    /// </summary>
    [Collection("alone")]
    public class SessionTests
    {
        [Fact]
        public void RefusedTokenIsRenewed()
        {
            var account = NewAccount();
            var data = Data(100);
            var item = Put(account, "a.bin", data);

            // Tempauth keeps its tokens in memcached only: flushing it makes storage refuse them.
            using (var memcached = new TcpClient("127.0.0.1", 11211))
            {
                var stream = memcached.GetStream();
                stream.Write(System.Text.Encoding.ASCII.GetBytes("flush_all\r\n"));
                // Reading the reply waits until the flush has been carried out before the download
                // starts.
                stream.Read(new byte[16]);
            }

            // The download succeeds only if the refused token is replaced by a new one.
            Assert.Equal(data, Get(account, item));
        }

        [Fact]
        public void BandwidthIsLimitedAndReported()
        {
            var account = NewAccount();
            var events = new System.Collections.Generic.List<BandwidthConsumedEventArgs>();
            account.BandwidthConsumed += (sender, e) => events.Add(e);
            var data = Data(40000);
            var item = new Item("files", "a.bin", data.Length, account.ComputeHash(null, new MemoryStream(data), None));
            var watch = Stopwatch.StartNew();
            try
            {
                // At 20000 bytes a second, 40000 bytes take about two seconds; 1.9 leaves room for
                // timing slack.
                account.UploadBandwidth = 20000;
                account.Put(new MemoryStream(data), item, None, "up");
                Assert.True(watch.Elapsed.TotalSeconds >= 1.9);

                // The upload limit is cleared first, so only the download limit governs the timed
                // Get.
                account.UploadBandwidth = 0;
                account.DownloadBandwidth = 20000;
                watch.Restart();
                account.Get(new MemoryStream(), item, None, "down");
                Assert.True(watch.Elapsed.TotalSeconds >= 1.9);
            }
            finally
            {
                // The limits are reset even on failure because every account shares them.
                account.UploadBandwidth = 0;
                account.DownloadBandwidth = 0;
            }

            // Events are filtered by the target passed to Put and Get, so only this transfer's
            // bytes are summed.
            Assert.Equal(40000, events.Where(e => e.Channel == Channel.Upload && (string) e.Target == "up").Sum(e => e.Bytes));
            Assert.Equal(40000, events.Where(e => e.Channel == Channel.Download && (string) e.Target == "down").Sum(e => e.Bytes));
        }
    }
}
