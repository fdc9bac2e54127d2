// Stand-in for the ETABS program (ETABS.exe), for the wall-design pause: opens the model given as its argument with the
// ETABS API stand-in, saves it (as the user does after designing the walls) and exits.
using System;
using System.IO;

// The major version of the ETABS it stands in for, which CsiInstall.MajorOf reads from the file version.
[assembly: System.Reflection.AssemblyFileVersion("21.0.0")]

public static class EtabsApp
{
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.WriteLine("ETABS <model.EDB>");
            return 2;
        }
        var api = new ETABSv1.Helper().CreateObject("");
        api.ApplicationStart();
        int ret = api.SapModel.File.OpenFile(Path.GetFullPath(args[0]));
        if (ret == 0) ret = api.SapModel.File.Save();
        api.ApplicationExit(false);
        Console.WriteLine((ret == 0 ? "saved " : "not opened: ") + args[0]);
        return ret == 0 ? 0 : 1;
    }
}
