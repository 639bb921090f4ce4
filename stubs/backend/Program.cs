// Stand-in for the SelleLix service, written for running the add-in off AutoCAD: the command line.
//   dotnet run --project stubs/backend -- http://127.0.0.2:8765/ [release.dll version]
namespace SelleLix.Backend.Stub;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length is not (1 or 3))
        {
            Console.Error.WriteLine("usage: SelleLix.Backend.Stub <loopback url, e.g. http://127.0.0.2:8765/> [release.dll version]");
            return 2;
        }
        var service = new BackendStub(args[0], args.Length == 3 ? Path.GetFullPath(args[1]) : null,
                                      args.Length == 3 ? args[2] : null);
        service.Start();
        Console.WriteLine($"SelleLix service stand-in listening on {service.Url}/" +
                          (service.ReleaseDll == null ? "" : $", offering {service.ReleaseVersion} ({service.ReleaseDll})") +
                          "; Ctrl+C stops it.");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
        stop.Wait();
        service.Stop();
        return 0;
    }
}
