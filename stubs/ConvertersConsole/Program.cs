// Stand-in for ConvertersConsole.exe, the CAD converter that the plug-in runs. The real one reads CAD
// files through a commercial CAD toolkit that can't be had here, and is not rebuilt. This one converts
// nothing: it prints the arguments it was given, one a line, on standard output, reads the input file
// and, for each section asked for (-pdf, -step, -prc), writes the output path plus .pdf, .stp or .prc
// holding those arguments.
// Arguments: importer folder, input file, output path without extension, the reading flags and
// numbers, then the sections.
using System;
using System.IO;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        Console.WriteLine(string.Join(Environment.NewLine, args));
        try
        {
            File.ReadAllBytes(args[1]);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }

        if (args.Contains("-pdf"))
            File.WriteAllLines(args[2] + ".pdf", args);
        if (args.Contains("-step"))
            File.WriteAllLines(args[2] + ".stp", args);
        if (args.Contains("-prc"))
            File.WriteAllLines(args[2] + ".prc", args);
        return 0;
    }
}
