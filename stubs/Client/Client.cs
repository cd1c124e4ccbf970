// Stand-in for the game client (bin\VALTAVO.exe) and its patcher (bin\patcher\Patcher.exe):
// when started it prints its own file name and folder, so a run shows which program the launcher started.
using System;
using System.IO;
using System.Reflection;

static class Client
{
    static void Main()
    {
        string exe = Assembly.GetEntryAssembly().Location;
        Console.WriteLine("{0} started in {1}", Path.GetFileName(exe), Path.GetDirectoryName(exe));
    }
}
