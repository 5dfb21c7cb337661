using System;
using System.IO;
using Microsoft.Research.Nlp;

// SplatExample <lang>                                 lists the analyzers of the language
// SplatExample <lang> <type> [<format> [<impl>]]      analyses standard input and prints the result
class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: SplatExample <lang> [<type> [<format> [<impl>]]]");
            return 2;
        }
        var host = HostFactory.CreateHost();
        if (args.Length == 1)
        {
            foreach (string analyzer in host.Analyzers(args[0]))
                Console.WriteLine(analyzer);
            return 0;
        }
        var name = new AnalysisName(args[1], args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : null);
        Console.WriteLine(host.CreateAnalysis(args[0], Console.In.ReadToEnd()).Demand(name));
        return 0;
    }
}
