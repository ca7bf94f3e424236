/*
 * Runs the Converters plug-in through the example's CreateJob and Publish on a small IGES file in
 * a fresh temp folder, then checks the events gathered in PublishingResult and the files the
 * converter leaves. The converter run here writes its own arguments, one a line, into each output
 * file, so several tests read the output back to see which arguments the plug-in passed. Every
 * test builds its job from Name=value settings laid over the option defaults.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using pellenix.publisher.system;
using Xunit;

namespace pellenix.publisher.plugins.Tests
{
    public class ConvertersTests
    {
        static readonly XNamespace Pc = "http://www.pellenix.com/namespaces/pubcore";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own random folder,
        /// plug-in and result.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        readonly Converters plugin = new Converters();
        readonly PublishingResult result = new PublishingResult();

        public ConvertersTests()
        {
            // The converter only reads the bytes, so any content will do.
            File.WriteAllText(Path.Combine(dir, "model.igs"), "IGES");
        }

        // The job as the example builds it, for the source model.igs and the destination model.pdf in dir.
        PublishingJob Job(params string[] settings)
        {
            // Each setting must contain '=' and name an existing option, or CreateJob's Single
            // throws.
            return Program.CreateJob(plugin, Path.Combine(dir, "model.igs"), Path.Combine(dir, "model.pdf"), settings);
        }

        [Fact]
        public void OptionsXmlListsTheOptionsInTheOrderTheConversionReadsThem()
        {
            var options = ((IActionOptions)plugin).OptionsXML.Elements(Pc + "option").ToList();

            Assert.Equal(new[]
            {
                "Timeout=30", "CustomPath=", "ReadSolids=true", "ReadSurfaces=true", "ReadWireFrame=true", "ReadPMI=true",
                "ReadAttributes=true", "ReadHiddenObjects=false", "ReadConstructionAndReferences=false", "ReadActiveFilter=true",
                "ReadDrawings=false", "ReadGeomTessMode=Geometry And Tessellation", "DefaultUnit=Millimeter",
                "TessellationLevelOfDetail=Medium", "ConvertToPDF=false", "HeaderText=", "FooterText=", "OpenModelTree=true",
                "ShowToolbar=true", "ConvertToSTEP=false", "StepFormat=AP 203", "SaveFacetedToWireframe=false",
                "SaveAnalyticsToNurbs=false", "UseShortNames=false", "ConvertToPRC=false", "CompressBrep=true", "BrepType=Low",
                "CompressTessellation=true",
            }, options.Select(o => o.Attribute("name").Value + "=" + o.Attribute("defaultValue").Value));
            // Distinct keeps first-seen order, so this also checks the order in which the groups
            // first appear.
            Assert.Equal(new[] { "General", "PDF", "STEP", "PRC" }, options.Select(o => o.Attribute("group").Value).Distinct());
            // Only the three format switches carry a key, and these keys match the section flags
            // the converter looks for.
            Assert.Equal(new[] { "ConvertToPDF -pdf", "ConvertToSTEP -step", "ConvertToPRC -prc" },
                options.Where(o => o.Attribute("key").Value != "").Select(o => o.Attribute("name").Value + " " + o.Attribute("key").Value));
        }

        [Fact]
        public void PdfIsWrittenBesideTheDestinationWithTheHeaderAsOneArgument()
        {
            // The header holds a space. "Front page" shows up as a whole line of the PDF only if
            // the plug-in passed it as one argument.
            Assert.True(Program.Publish(plugin, Job("ConvertToPDF=true", "HeaderText=Front page", "FooterText=Last page"), result));

            string pdf = Path.Combine(dir, "model.pdf");
            var success = Assert.Single(result.Events.Elements());
            Assert.Equal("Success", success.Attribute("type").Value);
            Assert.Equal(pdf, success.Element(Pc + "output").Value);
            Assert.Contains("Front page", File.ReadAllLines(pdf));
        }

        [Fact]
        public void EmptyValuesKeepTheDefaults()
        {
            // ReadSolids is the first reading flag, after importer folder, input and output path,
            // so it sits at index 3. TessellationLevelOfDetail is twelve options later, at 3 + 11
            // = 14. Both must still show their defaults: true as bool text "True", and Medium as
            // "2".
            Assert.True(Program.Publish(plugin, Job("ConvertToPDF=true", "Timeout=", "ReadSolids=", "TessellationLevelOfDetail="), result));

            string[] args = File.ReadAllLines(Path.Combine(dir, "model.pdf"));
            Assert.Equal("True", args[3]);
            Assert.Equal("2", args[14]);
        }

        [Fact]
        public void ConverterWritingMoreThanAPipeHoldsFinishes()
        {
            // The converter echoes its arguments on standard output, and 70000 characters is more
            // than a 64 KiB pipe buffer holds. The run finishes only if the plug-in drains output
            // while it waits; Timeout=5 keeps a hang from lasting long.
            Assert.True(Program.Publish(plugin, Job("ConvertToPDF=true", "Timeout=5", "HeaderText=" + new string('h', 70000)), result));
        }

        [Fact]
        public void PrcAndPdfAreWrittenInTheCustomPathAndBothReported()
        {
            string custom = Directory.CreateDirectory(Path.Combine(dir, "custom")).FullName;

            Assert.True(Program.Publish(plugin, Job("ConvertToPRC=true", "ConvertToPDF=true", "CustomPath=" + custom), result));

            // Both outputs are named from "model", lie in the custom folder, and come in one
            // event, PDF before PRC.
            Assert.Equal(new[] { Path.Combine(custom, "model.pdf"), Path.Combine(custom, "model.prc") },
                Assert.Single(result.Events.Elements()).Elements(Pc + "output").Select(o => o.Value));
        }

        [Fact]
        public void StepIsRefusedWithoutALicence()
        {
            // A refused STEP conversion still returns true; it reports a warning and writes no
            // .stp.
            Assert.True(Program.Publish(plugin, Job("ConvertToSTEP=true"), result));

            var warning = Assert.Single(result.Events.Elements());
            Assert.Equal("Warning", warning.Attribute("type").Value);
            Assert.StartsWith("License check failed.", warning.Element(Pc + "desc").Value);
            Assert.False(File.Exists(Path.Combine(dir, "model.stp")));
        }

        [Fact]
        public void NoFormatAskedForConvertsNothing()
        {
            // With no format switched on, the job succeeds and no event is added.
            Assert.True(Program.Publish(plugin, Job(), result));

            Assert.Empty(result.Events.Elements());
        }

        [Fact]
        public void PrePublishingTakesTheOptionsUnderThisClass()
        {
            var job = Job("ConvertToPDF=true");
            var other = Program.CreateJob(new Converters(), job.Source, job.Destination, new[] { "ConvertToPRC=true" }).CurrentAction.Options;
            // This block is listed first under another class name, and CurrentAction points at its
            // PRC options. The PDF-only result shows that pre-publishing takes the options found
            // under Converters.
            job.XML.Root.Element(Pc + "actions").AddFirst(new XElement(Pc + "extern",
                new XElement(Pc + "assembly", new XAttribute("class", "pellenix.publisher.plugins.Other")), other));
            job.CurrentAction.Options = other;

            Assert.True(Program.Publish(plugin, job, result));

            Assert.True(File.Exists(Path.Combine(dir, "model.pdf")));
            Assert.False(File.Exists(Path.Combine(dir, "model.prc")));
        }

        [Fact]
        public void MissingSourceReportsTheConvertersMessage()
        {
            var job = Job("ConvertToPDF=true");
            job.Source = Path.Combine(dir, "missing.igs");

            // The converter exits with 1 and writes its message to standard error. The plug-in
            // returns false and reports that message, and the message also appears in
            // Converters.log in the temp folder.
            Assert.False(Program.Publish(plugin, job, result));

            var warning = Assert.Single(result.Events.Elements());
            Assert.Equal("Warning", warning.Attribute("type").Value);
            Assert.EndsWith("has not been generated", warning.Element(Pc + "warning").Value);
            Assert.Contains("missing.igs", warning.Element(Pc + "error").Value);
            Assert.Contains(warning.Element(Pc + "error").Value, File.ReadAllText(Path.Combine(Path.GetTempPath(), "Converters.log")));
        }

        [Fact]
        public void ConverterThatOutlastsTheTimeoutIsStopped()
        {
            var job = Job("ConvertToPDF=true", "Timeout=1");
            job.Source = Path.Combine(dir, "blocking.igs");
            // Opening a named pipe for reading blocks until a writer appears, so the converter
            // hangs and the one-second timeout has to stop it.
            Process.Start("mkfifo", job.Source).WaitForExit();

            Assert.False(Program.Publish(plugin, job, result));

            Assert.Equal("Timeout 1 has expired", Assert.Single(result.Events.Elements()).Element(Pc + "error").Value);
        }
    }
}
