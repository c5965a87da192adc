// Stand-in for the maker's installer: it installs nothing, it only records that it was started, with a
// line on stdout and in setup-started.log in its working directory.
using System;
using System.IO;

internal static class Program
{
    private static void Main(string[] args)
    {
        var line = $"setup started: {DateTime.Now:O} {string.Join(" ", args)}";
        Console.WriteLine(line);
        File.AppendAllText("setup-started.log", line + Environment.NewLine);
    }
}
