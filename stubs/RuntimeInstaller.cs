// Stand-in for Microsoft's Windows Desktop Runtime 6.0 installer (windowsdesktop-runtime-win-x64.exe). Run with
// /install, it creates <ProgramFiles>/dotnet/shared/Microsoft.WindowsDesktop.App/6.0.36, where Runtime.IsInstalled
// looks, and exits 0; it exits 1638 when that version is already there, as the real installer does.
using System;
using System.IO;

static class RuntimeInstaller
{
    static int Main(string[] args)
    {
        if (Array.IndexOf(args, "/install") < 0) return 1;
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", "Microsoft.WindowsDesktop.App", "6.0.36");
        if (Directory.Exists(dir)) return 1638;
        Directory.CreateDirectory(dir);
        return 0;
    }
}
