// Stand-in for the update server, which cannot be had. Command line:
//   UpdateService publish <clientFolder> <outFolder> <version> [days-valid [remove-path ...]]
//     writes manifest.json (signed catalog, deleting the remove paths), release.json (signed head)
//     and payload/<sha256>
//   UpdateService fixtures <outFolder>
//     writes the fixture folder that `EmpyreanLauncher.exe --integration <outFolder>` reads
using System;
using System.Globalization;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        try
        {
            if (args.Length >= 4 && args[0] == "publish")
            {
                UpdateSigner.Publish(args[1], args[2], long.Parse(args[3], CultureInfo.InvariantCulture), args.Length > 4 ? double.Parse(args[4], CultureInfo.InvariantCulture) : 7, args.Skip(5).ToArray());
                Console.WriteLine("Published version " + args[3] + " to " + args[2]);
                return 0;
            }
            if (args.Length == 2 && args[0] == "fixtures") { Fixtures.Write(args[1]); Console.WriteLine("Fixtures written to " + args[1]); return 0; }
            Console.Error.WriteLine("usage: UpdateService publish <clientFolder> <outFolder> <version> [days-valid [remove-path ...]]\n       UpdateService fixtures <outFolder>");
            return 2;
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 1; }
    }
}
