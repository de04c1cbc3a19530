// Stand-in for the browser's own installer, which can't be had here. Started by the web setup,
// it lays out what the web setup looks for after an install: under
// <LocalApplicationData>/torrirexprivacybrowser, itself as the browser's exe and Update.exe,
// and as app-<version>/ with the browser's exe.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

internal static class Program
{
    private static void Main()
    {
        string self = Assembly.GetEntryAssembly().Location;
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(self);
        string version = info.FileMajorPart + "." + info.FileMinorPart + "." + info.FileBuildPart;
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "torrirexprivacybrowser");
        Directory.CreateDirectory(Path.Combine(root, "app-" + version));
        foreach (string target in new[]
        {
            Path.Combine(root, "app-" + version, "Torrirex Privacy Browser.exe"),
            Path.Combine(root, "Update.exe"),
            Path.Combine(root, "Torrirex Privacy Browser.exe")
        })
        {
            File.Copy(self, target, true);
            Console.WriteLine("Installed " + target);
        }
    }
}
