using System;
using System.IO;
using System.Linq;
using System.Threading;
using Telmeria.EvriLix;
using Telmeria.Sysatia.Interface;

// The caller's part: its own container and object types.
class Container : IContainer
{
    public string Name { get; set; }
}

class FileItem : IStorableObject
{
    public IContainer IContainer { get; set; }
    public string RelativePath { get; set; }
    public IHash Hash { get; set; }
    public long Size { get; set; }
    public string MimeType { get { return "application/octet-stream"; } }
    public bool Folder { get { return false; } }
}

static class Program
{
    static int Main(string[] args)
    {
        var token = CancellationToken.None;
        var account = new SysatiaAccountHandler().Connect("paid@example.com", "paid-secret");
        var container = new Container { Name = "example" };
        if (!account.Containers(token).Any(c => c.Name == container.Name))
        {
            account.CreateContainer(container, token);
        }

        byte[] data = File.ReadAllBytes(args[0]);
        var item = new FileItem { IContainer = container, RelativePath = Path.GetFileName(args[0]), Size = data.Length };
        item.Hash = account.ComputeHash(null, new MemoryStream(data), token);
        account.Put(new MemoryStream(data), item, token);

        foreach (var obj in account.List(new FileItem { IContainer = container, RelativePath = "" }, token))
        {
            Console.WriteLine("{0,12} {1}", obj.Size, obj.GetFullPath());
        }

        var back = new MemoryStream();
        account.Get(back, item, token);
        Console.WriteLine(back.ToArray().SequenceEqual(data) ? "downloaded back: same content" : "downloaded back: DIFFERENT content");

        // Storage adds the upload to the account's totals a moment later.
        Thread.Sleep(2000);
        var stats = account.GetAccountStatistics(token);
        Console.WriteLine("account: {0} bytes used of {1}", stats.Used, stats.Quota);
        return back.ToArray().SequenceEqual(data) ? 0 : 1;
    }
}
