namespace Telmeria.Sysatia.Interface
{
    /// <summary>
    /// A file or folder, relative to its container.
    /// </summary>
    public interface IStorableObject
    {
        IContainer IContainer { get; }

        string RelativePath { get; }

        IHash Hash { get; }

        long Size { get; }

        string MimeType { get; }

        bool Folder { get; }
    }

    public interface IContainer
    {
        string Name { get; }
    }

    /// <summary>
    /// A content hash the back end can compare and store.
    /// </summary>
    public interface IHash
    {
        long Size { get; }

        byte[] Serialize();
    }

    public static class StorableObjectExtensions
    {
        /// <summary>
        /// "container/relative path", as used in logs.
        /// </summary>
        public static string GetFullPath(this IStorableObject obj)
        {
            return obj.IContainer.Name + '/' + obj.RelativePath;
        }
    }
}
