// Stand-in for the game manager BrilaLix.exe and for DirectX's DXSETUP.exe: appends its path and
// arguments to %TEMP%\standins.log, as the command stand-ins in stubs/path do.
using System;
using System.IO;
using System.Reflection;

static class Standin
{
    static void Main(string[] args)
    {
        File.AppendAllText(Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "standins.log"),
            Assembly.GetEntryAssembly().Location + " " + string.Join(" ", args) + "\n");
    }
}
