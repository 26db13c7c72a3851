using System;
using System.IO;

namespace Example;

/// <summary>Reads one command a line (from the file given, else standard input), echoes it and prints what the host printed.</summary>
internal static class Program
{
    private static void Main(string[] args)
    {
        using var host = new Host(args.Length > 1 ? args[1] : Path.Combine("example", "run"));
        Console.Write(host.Output);
        using var input = args.Length > 0 && args[0] != "-" ? new StreamReader(args[0]) : Console.In;
        for (string line; (line = input.ReadLine()) != null;)
        {
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith('#')) continue;
            Console.WriteLine("> " + line);
            Console.Write(host.Run(line));
        }
    }
}
