/*
 * Stand-in for electron.exe, the desktop app's runtime host, which is not rebuilt here. It only
 * prints the arguments it was given and the folder it was started in.
 */
using System;
using System.IO;

internal static class Electron
{
    private static int Main(string[] args)
    {
        Console.WriteLine("electron stand-in, arguments: " + String.Join(" ", args));
        Console.WriteLine("working folder: " + Directory.GetCurrentDirectory());
        return 0;
    }
}
