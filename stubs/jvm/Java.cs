// Stand-in for a 64-bit Java 11 runtime (java.exe) running the game client: it answers the
// launcher's probe and, given a jar holding the main class, plays a short session.
using System;
using System.IO.Compression;
using System.Threading;

static class Java
{
    static int Main(string[] args)
    {
        if (Array.IndexOf(args, "-XshowSettings:properties") >= 0)
        {
            Console.Error.WriteLine("Property settings:");
            Console.Error.WriteLine("    java.specification.version = 11");
            Console.Error.WriteLine("    os.arch = amd64");
            Console.Error.WriteLine("    sun.arch.data.model = 64");
            Console.Error.WriteLine();
            Console.Error.WriteLine("openjdk version \"11.0.25\" (stand-in)");
            return 0;
        }
        var cp = Array.IndexOf(args, "-cp");
        if (cp < 0 || cp + 2 >= args.Length) { Console.Error.WriteLine("Usage: java [options] -cp <jar> <main class> [args]"); return 2; }
        var main = args[cp + 2];
        using (var jar = ZipFile.OpenRead(args[cp + 1]))
            if (jar.GetEntry(main.Replace('.', '/') + ".class") == null)
            {
                Console.Error.WriteLine("Error: Could not find or load main class " + main);
                return 1;
            }
        Console.WriteLine("Playing " + main + " with: " + string.Join(" ", args));
        Thread.Sleep(6000);
        return 0;
    }
}
