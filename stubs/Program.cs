// Starts the stand-ins for a run by hand, on loopback ports:
// King WebServices (8080, administration DemoArt, ACCESS-TOKEN geheim), the Evbefen hub (8091)
// and the licence server (8092), the last two serving and storing in one folder.
// Usage: mono Stubs.exe [folder] [kingPort] [administration] [accessToken]
using System;
using System.IO;
using System.Threading;

namespace KingDbReader.Stubs
{
    public class Program
    {
        static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args.Length > 0 ? args[0] : "stubdata");
            int kingPort = args.Length > 1 ? int.Parse(args[1]) : 8080;
            string administration = args.Length > 2 ? args[2] : "DemoArt";
            string accessToken = args.Length > 3 ? args[3] : "geheim";
            Directory.CreateDirectory(folder);

            new KingWebServices(kingPort, administration, accessToken);
            new EvbefenHub(8091, folder);
            new LicenseServer(8092, folder);

            Console.WriteLine("King WebServices: http://localhost:" + kingPort + "/" + administration + "/ (ACCESS-TOKEN " + accessToken + ")");
            Console.WriteLine("Evbefen hub:      http://127.0.0.1:8091/ (map " + folder + ")");
            Console.WriteLine("Licentieserver:   http://127.0.0.1:8092 (EVBEFEN_LICENSESERVER)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
