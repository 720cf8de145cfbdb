using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Telmeria.EvriLix;
using Telmeria.Sysatia.Interface;
using Newtonsoft.Json.Linq;

namespace Backend.Tests
{
    /// <summary>
    /// The caller's part: its own containers and objects, as the sync program hands them in.
    /// </summary>
    class Container : IContainer
    {
        public Container(string name) { Name = name; }
        public string Name { get; }
    }

    class Item : IStorableObject
    {
        public Item(string container, string path, long size = 0, IHash hash = null, bool folder = false)
        {
            IContainer = new Container(container);
            RelativePath = path;
            Size = size;
            Hash = hash;
            Folder = folder;
        }

        public IContainer IContainer { get; }
        public string RelativePath { get; }
        public IHash Hash { get; }
        public long Size { get; }
        public string MimeType { get { return "application/octet-stream"; } }
        public bool Folder { get; }
    }

    static class Services
    {
        public static readonly CancellationToken None = CancellationToken.None;

        public static string NewEmail()
        {
            return Guid.NewGuid().ToString("N") + "@example.com";
        }

        /// <summary>
        /// A fresh account with one container "files", so that tests share nothing.
        /// </summary>
        public static IAccount NewAccount(string email = null)
        {
            var account = new SysatiaAccountHandler().CreateAccount(email ?? NewEmail(), "Test", "User", "secret", new RegionInfo("FR"), new CultureInfo("fr-FR"));
            account.CreateContainer(new Container("files"), None);
            return account;
        }

        public static byte[] Data(int size, int seed = 1)
        {
            var data = new byte[size];
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>
        /// Uploads data with the hash the account computes for it, as the sync program does.
        /// </summary>
        public static Item Put(IAccount account, string path, byte[] data, string container = "files")
        {
            var hash = account.ComputeHash(null, new MemoryStream(data), None);
            var item = new Item(container, path, data.Length, hash);
            account.Put(new MemoryStream(data), item, None);
            return item;
        }

        /// <summary>
        /// A hash of data cut into segments of the given lengths (the rest in a last one), restored
        /// from its records as the sync program restores a stored hash.
        /// </summary>
        public static IHash Segmented(IAccount account, byte[] data, params int[] lengths)
        {
            var records = new MemoryStream();
            int offset = 0;
            foreach (int length in lengths.Append(data.Length - lengths.Sum()))
            {
                records.Write(BitConverter.GetBytes((long) length));
                records.Write(BitConverter.GetBytes(16));
                records.Write(MD5.HashData(data.AsSpan(offset, length)));
                offset += length;
            }

            return account.DeserializeHash(records.ToArray());
        }

        /// <summary>
        /// What the web-service stand-in has kept under that name.
        /// </summary>
        public static JArray Kept(string name)
        {
            return (JArray) JObject.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("TELMERIA_WS_STATE")))[name];
        }

        public static byte[] Get(IAccount account, IStorableObject item)
        {
            var output = new MemoryStream();
            account.Get(output, item, None);
            return output.ToArray();
        }
    }
}
