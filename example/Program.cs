// The start: does the publisher's part for one job and no more.
// Usage: dotnet run --project example -- SOURCE DESTINATION [Name=value ...]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using pellenix.publisher.plugins;
using pellenix.publisher.system;

public static class Program
{
    static readonly XNamespace Pc = "http://www.pellenix.com/namespaces/pubcore";

    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: dotnet run --project example -- SOURCE DESTINATION [Name=value ...]");
            return 1;
        }

        var plugin = new Converters();
        var result = new PublishingResult();
        Console.WriteLine(Publish(plugin, CreateJob(plugin, args[0], args[1], args.Skip(2)), result));
        Console.WriteLine(result.Events);
        // The exit code is 0 whatever Publish returns, so the outcome shows only in the printed
        // True or False.
        return 0;
    }

    // Hands the plug-in the job before publishing, then lets it convert the source.
    public static bool Publish(IPublishingAction plugin, PublishingJob job, PublishingResult result)
    {
        // Pre-publishing must come first, and its return value is not looked at.
        plugin.ExecutePrePublishing(job);
        return plugin.ExecutePostPublishing(job, ref result);
    }

    // Gives each option of the plug-in's list its default, then the values of the Name=value settings,
    // and builds the job's XML the way the plug-in reads it.
    public static PublishingJob CreateJob(IActionOptions plugin, string source, string destination, IEnumerable<string> settings)
    {
        XElement options = plugin.OptionsXML;
        foreach (var option in options.Elements(Pc + "option"))
            option.Value = option.Attribute("defaultValue").Value;
        foreach (var setting in settings)
        {
            int equals = setting.IndexOf('=');
            // A setting without '=' throws ArgumentOutOfRangeException, and Single throws unless
            // exactly one option has that name, compared case-sensitively. A later setting
            // overrides an earlier one, and only the first '=' splits, so "HeaderText=a=b" sets
            // "a=b".
            options.Elements(Pc + "option").Single(o => o.Attribute("name").Value == setting.Substring(0, equals))
                .Value = setting.Substring(equals + 1);
        }

        return new PublishingJob
        {
            XML = new XDocument(new XElement(Pc + "job",
                new XElement(Pc + "actions",
                    new XElement(Pc + "extern",
                        new XElement(Pc + "assembly", new XAttribute("class", "pellenix.publisher.plugins.Converters")),
                        options)))),
            CurrentAction = new PublishingAction { Options = options },
            Source = source,
            Destination = destination,
        };
    }
}
