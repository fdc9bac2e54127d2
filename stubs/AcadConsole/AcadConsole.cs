// Stand-in for AutoCAD's console (accoreconsole.exe): runs the DXFOUT of a script on a drawing it can read as DXF text.
using System;
using System.IO;

/// <summary>
/// accoreconsole /i &lt;drawing&gt; /s &lt;script&gt;: a drawing that is DXF text is "opened", and each
/// DXFOUT of the script saves it to the path that follows. Anything else fails (exit code 1).
/// </summary>
public static class AcadConsole
{
    public static int Main(string[] args)
    {
        int i = Array.IndexOf(args, "/i"), s = Array.IndexOf(args, "/s");
        if (i < 0 || s < 0 || i + 1 >= args.Length || s + 1 >= args.Length)
        {
            Console.WriteLine("usage: accoreconsole /i <drawing> /s <script>");
            return 2;
        }
        string drawing = args[i + 1], text;
        try { text = File.ReadAllText(drawing); }
        catch (Exception e) { Console.WriteLine("Unable to open drawing: " + e.Message); return 1; }
        // DXF text starts with a group code 0 (or a 999 comment) on its first line.
        string first = text.TrimStart().Split('\n')[0].Trim();
        if (first != "0" && first != "999")
        {
            Console.WriteLine("Drawing file is not valid: " + drawing);
            return 1;
        }
        var script = File.ReadAllLines(args[s + 1]);
        for (int k = 0; k + 1 < script.Length; k++)
            if (script[k].Trim().TrimStart('_', '.').Equals("DXFOUT", StringComparison.OrdinalIgnoreCase))
            {
                string target = script[k + 1].Trim().Trim('"');
                File.WriteAllText(target, text);
                Console.WriteLine("DXFOUT " + target);
            }
        return 0;
    }
}
