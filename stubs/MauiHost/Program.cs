// The headless stand-in for MAUI's Windows platform, and the programs' start:
//   MauiHost Sistemainventario|DranoNex [--data DIR]
// then one command a line on standard input (show, type, click, tap, pick, date, toggle, row, drag, answer, file,
// resize, quit); see the README.
using System.Reflection;

namespace MauiHost;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0 || args[0] is not ("Sistemainventario" or "DranoNex"))
        {
            Console.Error.WriteLine("usage: MauiHost Sistemainventario|DranoNex [--data DIR]");
            return 2;
        }
        var i = Array.IndexOf(args, "--data");
        var data = i >= 0 && i + 1 < args.Length ? Path.GetFullPath(args[i + 1]) : null;
        Host.KeepFolders = true;
        using var host = Host.Start(args[0], data);
        Console.WriteLine($"[start] {args[0]} data={host.DataDir} documents={host.DocumentsDir}");
        string? line;
        while ((line = Console.ReadLine()) is not null && line.Trim() != "quit")
        {
            try { host.Execute(line); }
            catch (Exception e)
            {
                var inner = e is TargetInvocationException { InnerException: { } x } ? x : e;
                Console.WriteLine($"[error] {inner.GetType().Name}: {inner.Message}");
            }
        }
        return 0;
    }
}
