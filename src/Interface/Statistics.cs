using System;

namespace Telmeria.Sysatia.Interface
{
    public class ContainerStatistics
    {
        public ContainerStatistics(long objectCount, long bytesUsed)
        {
            ObjectCount = objectCount;
            BytesUsed = bytesUsed;
        }

        public long ObjectCount { get; private set; }

        public long BytesUsed { get; private set; }
    }

    /// <summary>
    /// A quota of -1 means the offer has no numeric quota (trial).
    /// </summary>
    public class AccountStatistics
    {
        public AccountStatistics(long used, long quota)
        {
            Used = used;
            Quota = quota;
        }

        public long Used { get; private set; }

        public long Quota { get; private set; }
    }

    public enum Channel
    {
        Upload,
        Download
    }

    public class BandwidthConsumedEventArgs : EventArgs
    {
        public BandwidthConsumedEventArgs(object target, long bytes, Channel channel)
        {
            Target = target;
            Bytes = bytes;
            Channel = channel;
        }

        public object Target { get; private set; }

        public long Bytes { get; private set; }

        public Channel Channel { get; private set; }
    }
}
