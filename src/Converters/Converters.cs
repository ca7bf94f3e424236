/*
 * Runs as a publishing plugin that converts a job's source CAD file to PDF, STEP and/or PRC by
 * launching a separate console program and reporting the outcome on the job result. OptionsXML and
 * AddParameter describe the settings to the host, and ParseOptions reloads them from the job XML
 * during pre-publishing. ExecutePostPublishing reads the current action's option values by
 * position into reader and export settings, with a fallback for each one. It then checks the STEP
 * license, deletes stale outputs and quotes the paths and texts. Next it passes everything to the
 * console as positional arguments, waits up to a timeout and checks which expected files appeared.
 * The three fields m_options, m_parameters and m_commandline are shared by these methods, and the
 * first method that builds or parses options resets them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using pellenix.publisher.system;
using pellenix.licensing;
using System.Xml.Linq;
using exitCodeCollection = pellenix.publisher.system.exitCodeCollection;
using System.Text;

namespace pellenix.publisher.plugins
{
    public static class TypeExtensions
    {
        /// <summary>
        /// Returns null when the receiver is null and otherwise applies getf, so lookups like
        /// x.Element(...) can be chained through missing XML nodes without null checks; Y is
        /// limited to reference types so that null can be returned.
        /// </summary>
        public static Y Safe<T, Y>(this T el, Func<T, Y> getf)
            where Y : class
        {
            if (el == null)
                return null;
            else
                return getf(el);
        }
    }

    public class Converters : IPublishingAction, IActionOptions
    {
        #region members

        /// <summary>
        /// Holds the options element, either built lazily by OptionsXML through AddParameter or
        /// replaced by the one found in the job XML by ParseOptions.
        /// </summary>
        protected XElement m_options = null;
        /// <summary>
        /// Namespace used for every element name this class reads from or writes to the job and
        /// result XML.
        /// </summary>
        protected XNamespace m_pc = "http://www.pellenix.com/namespaces/pubcore";
        /// <summary>
        /// Flat list of option values; ExecutePostPublishing reads positions 0 to 27 in the order
        /// the options are declared in OptionsXML.
        /// </summary>
        protected List<string> m_parameters = new List<string>();
        /// <summary>
        /// Space-joined "key value" pairs built alongside m_parameters.
        /// </summary>
        protected string m_commandline = string.Empty;

        /// <summary>
        /// The declaration order of members in this and the following enums matters:
        /// ExecutePostPublishing passes each value to the console as its integer, so GeometryOnly
        /// is 0, GeometryAndTessellation 1 and TessellationOnly 2.
        /// </summary>
        enum A3DEReadGeomTessMode
        {
            GeometryOnly,
            GeometryAndTessellation,
            TessellationOnly
        };

        /// <summary>
        /// Point is 0 and Unknown is 10; Unknown is also the fallback when the DefaultUnit option
        /// does not parse.
        /// </summary>
        enum A3DEUnits
        {
            Point,
            Inch,
            Millimeter,
            Centimeter,
            Picas,
            Foot,
            Yard,
            Meter,
            Kilometer,
            Mile,
            Unknown
        };

        /// <summary>
        /// Passed as 0 (ExtraLow) to 4 (ExtraHigh); Medium is the fallback.
        /// </summary>
        enum A3DETessellationLevelOfDetail
        {
            ExtraLow,
            Low,
            Medium,
            High,
            ExtraHigh
        };

        /// <summary>
        /// AP203 is 0, so it is also what Enum.TryParse leaves in the out value when parsing fails.
        /// </summary>
        enum A3DEStepFormat
        {
            AP203,
            AP214
        }

        /// <summary>
        /// Low is 0, which again matches the value a failed Enum.TryParse produces.
        /// </summary>
        enum A3DECompressBrepType
        {
            Low,
            Medium,
            High
        }

        #endregion members

        bool IPublishingAction.IsVisible
        {
            get { return false; }
        }

        string IPublishingAction.Description
        {
            get { return "CENTRO Core plugin assembly for CAD to PDF, STEP and PRC conversion"; }
        }

        /// <summary>
        /// Only loads this plugin's options from the job's actions element; it always returns
        /// false.
        /// </summary>
        bool IPublishingAction.ExecutePrePublishing(PublishingJob job)
        {
            //// Read Options
            ParseOptions(job.XML.Root.Safe(x => x.Element(m_pc + "actions")));

            return false;

        }

        /// <summary>
        /// Reads the settings, builds the console argument list, runs the conversion and adds one
        /// Success or Warning event to result; it returns true when nothing is to be converted, or
        /// only when the process finished and every expected output file exists.
        /// </summary>
        bool IPublishingAction.ExecutePostPublishing(PublishingJob job, ref PublishingResult result)
        {
            // Each option element's text is the chosen value, and each element must carry a key
            // attribute because it is read without a null check below.
            List<XElement> conversionCommands = job.CurrentAction.Options.Elements(m_pc + "option").ToList();
            foreach (var command in conversionCommands)
            {
                // Values are appended in element order, so the indexes used below assume the
                // elements follow the declaration order in OptionsXML.
                m_parameters.Add(command.Value);

                // For a key "-pdf" and value "true" this gives "-pdf true"; a blank key gives just
                // the value, and when both are blank the trimmed result is empty and is skipped.
                string param = string.Format("{0} {1}", command.Attribute("key").Value, command.Value).Trim();
                if (!string.IsNullOrWhiteSpace(param))
                {
                    if (!string.IsNullOrEmpty(m_commandline))
                        m_commandline += " ";
                    m_commandline += param;
                }
            }

            // Timeout is in seconds; 30 is used when the first value is not an integer.
            int timeout = 30;
            if (!int.TryParse(m_parameters[0], out timeout))
                timeout = 30;
            // An empty custom path means the output goes next to the job destination.
            string customPath = m_parameters[1];
            bool readSolids = true;
            // bool.TryParse sets the out value to false on failure, so each flag whose default is
            // true has to be reset explicitly.
            if (!bool.TryParse(m_parameters[2], out readSolids))
                readSolids = true;
            bool readSurfaces = true;
            if (!bool.TryParse(m_parameters[3], out readSurfaces))
                readSurfaces = true;
            bool readWireFrame = true;
            if (!bool.TryParse(m_parameters[4], out readWireFrame))
                readWireFrame = true;
            bool readPMI = true;
            if (!bool.TryParse(m_parameters[5], out readPMI))
                readPMI = true;
            bool readAttributes = true;
            if (!bool.TryParse(m_parameters[6], out readAttributes))
                readAttributes = true;
            bool readHiddenObjects = false;
            // Flags that default to false need no reset, because a failed TryParse already leaves
            // false.
            bool.TryParse(m_parameters[7], out readHiddenObjects);
            bool readConstructionAndReferences = false;
            bool.TryParse(m_parameters[8], out readConstructionAndReferences);
            bool readActiveFilter = true;
            if (!bool.TryParse(m_parameters[9], out readActiveFilter))
                readActiveFilter = true;
            bool readDrawings = false;
            bool.TryParse(m_parameters[10], out readDrawings);
            A3DEReadGeomTessMode readGeomTessMode = A3DEReadGeomTessMode.GeometryAndTessellation;
            // Spaces are removed so display values such as "Geometry And Tessellation" match
            // member names, and matching ignores case.
            if (!Enum.TryParse<A3DEReadGeomTessMode>(m_parameters[11].Replace(" ", ""), true, out readGeomTessMode))
                readGeomTessMode = A3DEReadGeomTessMode.GeometryAndTessellation;
            A3DEUnits defaultUnit = A3DEUnits.Unknown;
            if (!Enum.TryParse<A3DEUnits>(m_parameters[12].Replace(" ", ""), true, out defaultUnit))
                defaultUnit = A3DEUnits.Unknown;
            A3DETessellationLevelOfDetail tessellationLevelOfDetail = A3DETessellationLevelOfDetail.Medium;
            if (!Enum.TryParse<A3DETessellationLevelOfDetail>(m_parameters[13].Replace(" ", ""), true, out tessellationLevelOfDetail))
                tessellationLevelOfDetail = A3DETessellationLevelOfDetail.Medium;
            bool convertToPDF = false;
            bool.TryParse(m_parameters[14], out convertToPDF);
            string headerText = m_parameters[15];
            string footerText = m_parameters[16];
            bool openModelTree = true;
            if (!bool.TryParse(m_parameters[17], out openModelTree))
                openModelTree = true;
            bool showToolbar = true;
            if (!bool.TryParse(m_parameters[18], out showToolbar))
                showToolbar = true;
            bool convertToSTEP = false;
            bool.TryParse(m_parameters[19], out convertToSTEP);
            A3DEStepFormat stepFormat = A3DEStepFormat.AP203;
            // No reset is needed: a failed TryParse yields default(A3DEStepFormat), which is
            // AP203, the same as the initial value; "AP 203" parses after spaces are removed.
            Enum.TryParse<A3DEStepFormat>(m_parameters[20].Replace(" ", ""), true, out stepFormat);
            bool saveFacetedToWireframe = false;
            bool.TryParse(m_parameters[21], out saveFacetedToWireframe);
            bool saveAnalyticsToNurbs = false;
            bool.TryParse(m_parameters[22], out saveAnalyticsToNurbs);
            bool useShortNames = false;
            bool.TryParse(m_parameters[23], out useShortNames);
            bool convertToPRC = false;
            bool.TryParse(m_parameters[24], out convertToPRC);
            bool compressBrep = true;
            if (!bool.TryParse(m_parameters[25], out compressBrep))
                compressBrep = true;
            A3DECompressBrepType compressBrepType = A3DECompressBrepType.Low;
            Enum.TryParse<A3DECompressBrepType>(m_parameters[26].Replace(" ", ""), true, out compressBrepType);
            bool compressTessellation = true;
            if (!bool.TryParse(m_parameters[27], out compressTessellation))
                compressTessellation = true;

            // Check license
            if (convertToSTEP)
            {
                // The license file is looked up as Plugins\<assembly name>.al; only STEP output
                // requires it.
                string assName = Assembly.GetExecutingAssembly().GetName().Name;
                string sLicenseFile = Path.Combine("Plugins", string.Format("{0}.al", assName));
                License License = new License(assName, sLicenseFile, true, false);
                // A failed check is reported as a warning and only disables STEP, so PDF and PRC
                // output still run; if STEP was the only target, the next check returns true.
                if (License.Status != LicenseStatus.Ok || !License.Check(job.ClientCredentials))
                {
                    result.AddEvent(PublishingResult.EventType.Warning, PublishingResult.EventSource.Plugin, exitCodeCollection.ErrorsAndWarnings.Success,
                        new XElement(m_pc + "desc", string.Format("License check failed. {0}", License.LastErrorMsg)));
                    convertToSTEP = false;
                }
            }

            // With no target format selected, nothing is launched and the step counts as
            // successful.
            if (!convertToPDF && !convertToPRC && !convertToSTEP)
               return (true);


            //Get executable 
            String exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The console program and the importer folder are both located relative to the folder
            // holding this plugin assembly.
            if (exePath == null)
            {
                LogMessageToFile(string.Format("[{0:G}] {1}", DateTime.Now, "Could not find exe folder path"));
                return false;
            }

            // Keeps the full unquoted path; exeFile below preserves it before the quoting step.
            string fullexePath = Path.Combine(exePath, "ConvertersConsole.exe");

            //Get 3DEXPERIENCE converter path
            String importerPath = Directory.GetParent(exePath) + @"\Importers\3DX_V5.11";

            // The destination's extension is dropped so that each target format can append its
            // own.
            string inputFile = job.Source;
            string outputFile = Path.GetFileNameWithoutExtension(job.Destination);

            String OutputPath = String.Empty;

            // For a destination D:\out\part.pdf and no custom path, OutputPath is D:\out\part, and
            // the expected files become D:\out\part.pdf, .stp and .prc.
            if (string.IsNullOrEmpty(customPath))
                OutputPath = Path.Combine(Path.GetDirectoryName(job.Destination), outputFile);
            else
                OutputPath = Path.Combine(customPath, outputFile);

            // Delete output files first
            List<string> fileNames = new List<string>();
            // This list of expected outputs is reused after the process exits to decide whether
            // the conversion succeeded.
            if (convertToPDF)
                fileNames.Add(string.Format("{0}.pdf", OutputPath));
            if (convertToSTEP)
                fileNames.Add(string.Format("{0}.stp", OutputPath));
            if (convertToPRC)
                fileNames.Add(string.Format("{0}.prc", OutputPath));
            //File exists already from a prior conversion
            foreach (string fileName in fileNames.Where(File.Exists))
            {
                // Deletion errors are ignored so that a locked or read-only old file does not stop
                // the conversion.
                try
                {
                    File.Delete(fileName);
                }
                catch (Exception)
                {
                }
            }

            // ProcessStartInfo takes the file name without quotes, so the unquoted copy is kept
            // before fullexePath is quoted.
            string exeFile = fullexePath;
            CheckPathForSpaces(ref fullexePath);
            CheckStringForSpaces(ref importerPath);
            // Every value that goes into the argument string is quoted when it contains spaces or
            // quotes, or is empty, so each one stays a single positional argument.
            CheckStringForSpaces(ref inputFile);
            CheckStringForSpaces(ref OutputPath);
            // An empty header or footer becomes "" so it still takes its position in the argument
            // list.
            CheckStringForSpaces(ref headerText);
            CheckStringForSpaces(ref footerText);

            // Argument order: importer folder, input, output base path, nine read flags as
            // True/False, then the geometry mode, unit and detail level as integers, and finally
            // the optional -pdf, -step and -prc sections.
            StringBuilder args = new StringBuilder();
            args.AppendFormat("{0} ", importerPath);
            args.AppendFormat("{0} ", inputFile);
            args.AppendFormat("{0} ", OutputPath);
            args.AppendFormat("{0} ", readSolids.ToString());
            args.AppendFormat("{0} ", readSurfaces.ToString());
            args.AppendFormat("{0} ", readWireFrame.ToString());
            args.AppendFormat("{0} ", readPMI.ToString());
            args.AppendFormat("{0} ", readAttributes.ToString());
            args.AppendFormat("{0} ", readHiddenObjects.ToString());
            args.AppendFormat("{0} ", readConstructionAndReferences.ToString());
            args.AppendFormat("{0} ", readActiveFilter.ToString());
            args.AppendFormat("{0} ", readDrawings.ToString());
            // Enums go out as integers; for example TessellationOnly, Unknown and ExtraHigh become
            // 2, 10 and 4.
            args.AppendFormat("{0} ", Convert.ToInt32(readGeomTessMode).ToString());
            args.AppendFormat("{0} ", Convert.ToInt32(defaultUnit).ToString());
            args.AppendFormat("{0} ", Convert.ToInt32(tessellationLevelOfDetail).ToString());

            // Each section starts with its marker and carries a fixed number of values: four for
            // PDF, four for STEP and three for PRC.
            if (convertToPDF)
            {
                args.Append("-pdf ");
                args.AppendFormat("{0} ", headerText);
                args.AppendFormat("{0} ", footerText);
                args.AppendFormat("{0} ", openModelTree.ToString());
                args.AppendFormat("{0} ", showToolbar.ToString());
            }

            if (convertToSTEP)
            {
                args.Append("-step ");
                args.AppendFormat("{0} ", Convert.ToInt32(stepFormat).ToString());
                args.AppendFormat("{0} ", saveFacetedToWireframe.ToString());
                args.AppendFormat("{0} ", saveAnalyticsToNurbs.ToString());
                args.AppendFormat("{0} ", useShortNames.ToString());
            }

            if (convertToPRC)
            {
                args.Append("-prc ");
                args.AppendFormat("{0} ", compressBrep.ToString());
                args.AppendFormat("{0} ", Convert.ToInt32(compressBrepType).ToString());
                args.AppendFormat("{0} ", compressTessellation.ToString());
            }


            //Create process with args
            ProcessStartInfo startInfo = new ProcessStartInfo(exeFile);
            // Redirecting standard output and standard error requires UseShellExecute to be false;
            // no console window is created.
            startInfo.Arguments = args.ToString();
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            // Stays false unless the process exits within the timeout and every expected output
            // file is found.
            bool converted = false;
            // get errors and warnings
            List<XElement> errors = new List<XElement>();

            //Try to start conversion process
            try
            {
                Process process = Process.Start(startInfo);
                // Standard output is drained asynchronously without a handler, so its lines are
                // discarded but the child cannot block on a full pipe.
                process.BeginOutputReadLine();
                // Standard error is read concurrently for the same reason; the text is collected
                // only after the process exits.
                var osErrReading = process.StandardError.ReadToEndAsync();

                // wait until conversion exe ends but no  more than timeout
                int iTimeout = 1000 * timeout;            // convert seconds to milliseconds
                // WaitForExit takes milliseconds; with the default of 30 this waits at most 30000
                // ms.
                process.WaitForExit(iTimeout);

                // A process still running after the wait is killed, and the step reports a timeout
                // with converted left false.
                if (!process.HasExited)
                {
                    process.Kill();
                    process.Close();

                    errors.Add(new XElement(m_pc + "desc", string.Format("Failed to convert file {0}", job.Source)));
                    errors.Add(new XElement(m_pc + "error", string.Format("Timeout {0} has expired", timeout)));
                }
                else
                {
                    // Exiting in time is not enough on its own; each expected file is checked, and
                    // any missing one adds a warning and clears converted.
                    errors.Add(new XElement(m_pc + "desc", string.Format("Conversion {0} is complete", job.Source)));

                    converted = true;
                    foreach (string fileName in fileNames)
                    {
                        if (File.Exists(fileName))
                            errors.Add(new XElement(m_pc + "output", fileName));
                        else
                        {
                            errors.Add(new XElement(m_pc + "warning", string.Format("Converted file {0} has not been generated", fileName)));
                            converted = false;
                        }
                    }

                    // Blocks until the standard error stream ends, which follows the process exit.
                    string osErr = osErrReading.Result;

                    // Anything written to standard error is logged and reported as an error
                    // element, but it does not change converted.
                    if (!string.IsNullOrEmpty(osErr))
                    {
                        LogMessageToFile(osErr);
                        errors.Add(new XElement(m_pc + "error", osErr));
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers start failures such as a missing executable; only the message is logged
                // and converted stays false.
                LogMessageToFile(string.Format("[{0:G}] {1}", DateTime.Now, ex.Message));
                errors.Add(new XElement(m_pc + "desc", string.Format("Error during file conversion {0}", job.Source)));
                errors.Add(new XElement(m_pc + "error", string.Format("Exception occurs: {0}", ex.Message)));
            }

            // Both outcomes use the Success exit code; only the event type differs, and all
            // collected desc, output, warning and error elements are attached.
            if (converted)
                result.AddEvent(PublishingResult.EventType.Success,
                    PublishingResult.EventSource.Plugin, exitCodeCollection.ErrorsAndWarnings.Success, errors.ToArray());
            else
                result.AddEvent(PublishingResult.EventType.Warning,
                    PublishingResult.EventSource.Plugin, exitCodeCollection.ErrorsAndWarnings.Success, errors.ToArray());

            return converted;
        }

        private static void LogMessageToFile(string msg)
        {
            // Appends one line to Converters.log in the user's temp folder; callers add a
            // timestamp prefix where they want one.
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "Converters.log"), msg + Environment.NewLine);
        }

        private static void CheckStringForSpaces(ref string str)
        {
            // Returns unchanged when the string has no whitespace or quote and is not blank; an
            // empty string falls through and becomes "".
            if (!str.Any(c => char.IsWhiteSpace(c) || c == '"') && !string.IsNullOrWhiteSpace(str))
                return;

            // Escapes using the Windows argument rules: backslashes before a quote are doubled and
            // one more is added to escape the quote, while other backslashes are copied as they
            // are.
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in str)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    quoted.Append('\\', backslashes * 2 + 1);
                else
                    quoted.Append('\\', backslashes);
                backslashes = 0;
                quoted.Append(c);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote; for
            // example, C:\My Dir\ becomes "C:\My Dir\\".
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            str = quoted.ToString();
        }

        /// <summary>
        /// Quotes each backslash-separated segment after the first one on its own, so C:\Program
        /// Files\app.exe becomes C:\"Program Files"\app.exe; empty segments turn into "".
        /// </summary>
        private static void CheckPathForSpaces(ref string path)
        {
            string[] folders = path.Split('\\');
            path = folders[0];

            for (int i = 1; i < folders.Length; i++)
            {
                CheckStringForSpaces(ref folders[i]);
                path = path + @"\" + folders[i];
            }

        }

        string IActionOptions.OptionsHelp
        {
            get { return "Syntax: "; }
        }

        XElement IActionOptions.OptionsXML
        {
            get
            {
                // Built once on first access; later reads return the same element unless
                // ParseOptions replaces it.
                if (m_options == null)
                {
                    // The call order fixes the positions that ExecutePostPublishing reads, from
                    // Timeout at 0 to CompressTessellation at 27.
                    AddParameter("Timeout", "Conversion Timeout (Seconds)", false, "Maximum amount of time for the conversions", "", "int", "", "30", "General");
                    AddParameter("CustomPath", "Custom Output Path", false, "Folder, where converted file should be saved", "", "folder", "", "", "General");
                    AddParameter("ReadSolids", "Read Solids", false, "Read solid parts", "", "bool", "", "true", "General");
                    AddParameter("ReadSurfaces", "Read Surfaces", false, "Read surfaces of parts as entities", "", "bool", "", "true", "General");
                    AddParameter("ReadWireFrame", "Read Wireframe", false, "Read all wireframe entities in the CAD file", "", "bool", "", "true", "General");
                    AddParameter("ReadPMI", "Read PMI", false, "Read PMI markups and notes", "", "bool", "", "true", "General");
                    AddParameter("ReadAttributes", "Read Attributes", false, "Read non-geometric information linked to entities and files. Note: Attributes linked to solids and entities, such as Material and Density, are always read, even if m_bReadAttributes is FALSE", "", "bool", "", "true", "General");
                    AddParameter("ReadHiddenObjects", "Read Hidden Objects", false, "Read any objects that are present but currently hidden in the CAD file", "", "bool", "", "false", "General");
                    AddParameter("ReadConstructionAndReferences", "Read Construction And References", false, "Read construction entities, such as planes and axes", "", "bool", "", "false", "General");
                    AddParameter("ReadActiveFilter", "Read Active Filter", false, "Read only data stored in the active filter or on layers corresponding to the active filter", "", "bool", "", "true", "General");
                    AddParameter("ReadDrawings", "Read Drawings", false, "Sets whether data is read to create a 3D model or a 2D drawing. Valid only with IGES files", "", "bool", "", "false", "General");
                    AddParameter("ReadGeomTessMode", "Geometry And Tessellation Mode", false, "Reading mode of the model file. Set which kind of content should be read", "", "enum", "Geometry Only;Geometry And Tessellation;Tessellation Only", "Geometry And Tessellation", "General");
                    AddParameter("DefaultUnit", "Default Unit", false, "DefaultUnit option restricted to those formats where unit never exists or is unreliable (U3D, CGR, STL, VRML)", "", "enum", "Point;Inch;Millimeter;Centimeter;Picas;Foot;Yard;Meter;Kilometer;Mile;Unknown", "Millimeter", "General");
                    AddParameter("TessellationLevelOfDetail", "Tessellation Level Of Detail", false, "Level of tesselation details", "", "enum", "Extra Low;Low;Medium;High;Extra High;", "Medium", "General");
                    AddParameter("ConvertToPDF", "Convert To PDF", false, "Convert to PDF file format.", "-pdf", "bool", "", "false", "PDF");
                    AddParameter("HeaderText", "Header Text", false, "Header text", "", "string", "", "", "PDF");
                    AddParameter("FooterText", "Footer Text", false, "Footer text", "", "string", "", "", "PDF");
                    AddParameter("OpenModelTree", "Open Model Tree", false, "Option to show or not show the 3D model tree when the 3D Annot is activated.", "", "bool", "", "true", "PDF");
                    AddParameter("ShowToolbar", "Show Toolbar", false, "Option to show or not show the 3D toolbar when the 3D Annot is activated.", "", "bool", "", "true", "PDF");
                    AddParameter("ConvertToSTEP", "Convert To STEP", false, "Convert to STEP file format.", "-step", "bool", "", "false", "STEP");
                    AddParameter("StepFormat", "STEP Format", false, "STEP formats supported for export.", "", "enum", "AP 203;AP 214", "AP 203", "STEP");
                    AddParameter("SaveFacetedToWireframe", "Save Faceted To Wireframe", false, "Determines if entities are faceted or exported as wireframes. A value of TRUE save polyedrics as wireframe. A value of FALSE save polyedrics as faces.", "", "bool", "", "false", "STEP");
                    AddParameter("SaveAnalyticsToNurbs", "Save Analytics To Nurbs", false, "Determines the format for saving analytic surfaces, such as cylinders, cones, planes, and so forth. A value of TRUE converts all analytics to NURBS surfaces. A value of FALSE keeps analytics as analytics.", "", "bool", "", "false", "STEP");
                    AddParameter("UseShortNames", "Use Short Names", false, "A value of TRUE shortens entity names to reduce the file size.", "", "bool", "", "false", "STEP");
                    AddParameter("ConvertToPRC", "Convert To PRC", false, "Convert to PRC file format.", "-prc", "bool", "", "false", "PRC");
                    AddParameter("CompressBrep", "Compress Brep", false, "Are B-reps to be compressed?", "", "bool", "", "true", "PRC");
                    AddParameter("BrepType", "Brep Type", false, "Level of B-rep compression. For best results when exporting geometry, use Low.", "", "enum", "Low;Medium;High", "Low", "PRC");
                    AddParameter("CompressTessellation", "Compress Tessellation", false, "Apply lossy compression to polygons?", "", "bool", "", "true", "PRC");
                }
                return m_options;
            }
        }

        /// <summary>
        /// The first call creates the options root and clears m_parameters and m_commandline; every
        /// call appends one option element and adds the key and default to the shared state when
        /// they are not blank.
        /// </summary>
        private bool AddParameter(string uniqName, string displayName, bool required, string description, string key, string type, string options, string defaultValue, string group=null)
        {
            if (m_options == null)
            {
                m_options = new XElement(m_pc + "options");
                m_parameters.Clear();
                m_commandline = string.Empty;
            }
            XElement xelOption = new XElement(m_pc + "option",
              new XAttribute("name", uniqName),
              new XAttribute("displayName", displayName),
              new XAttribute("required", required.ToString()),
              new XAttribute("description", description),
              new XAttribute("key", key),
              new XAttribute("type", type),
              new XAttribute("options", options),
              new XAttribute("defaultValue", defaultValue));
            // The group attribute is written only when a group is given.
            if (!string.IsNullOrWhiteSpace(group))
                xelOption.Add(new XAttribute("group", group));
            m_options.Add(xelOption);

            if (!string.IsNullOrWhiteSpace(key))
                m_parameters.Add(key);

            if (!string.IsNullOrWhiteSpace(defaultValue))
                m_parameters.Add(defaultValue);

            // For ConvertToPDF this yields "-pdf false", and for Timeout just "30"; a separating
            // space is added only when both sides are non-empty.
            string param = string.Format("{0} {1}", key, defaultValue).Trim();
            if (!string.IsNullOrEmpty(m_commandline) && !string.IsNullOrEmpty(param))
                m_commandline += " ";

            m_commandline += param;

            return (true);
        }

        /// <summary>
        /// Returns false when there is no actions element or no extern entry for this class;
        /// otherwise it replaces the options and rebuilds m_parameters and m_commandline from the
        /// option texts.
        /// </summary>
        private bool ParseOptions(XElement xelActions)
        {
            // Don't fret over nested loops. There will always only be very few plugins.
            if (xelActions == null) return (false);
            XElement xelOptions = null;

            // The first extern entry whose assembly class attribute equals this class's full name
            // wins, and later matches are ignored.
            foreach (var extern_options in xelActions.Elements(m_pc + "extern").ToList())
            {
                var assembly = extern_options.Safe(x => x.Element(m_pc + "assembly"));
                var class_name = assembly.Safe(x => x.Attribute("class"));

                if ((class_name != null) && class_name.Value.Equals("pellenix.publisher.plugins.Converters"))
                {
                    xelOptions = extern_options.Safe(x => x.Element(m_pc + "options"));
                    break;
                }
            }

            if (xelOptions == null) return (false);

            // Parsed options replace any options built by OptionsXML, and the state is reset so
            // values start at position 0.
            m_options = xelOptions;
            m_parameters.Clear();
            m_commandline = string.Empty;

            List<XElement> internalOptions = m_options.Elements(m_pc + "option").ToList();

            foreach (var command in internalOptions)
            {
                m_parameters.Add(command.Value);

                // Same "key value" joining as in ExecutePostPublishing; a missing key attribute
                // throws here.
                string param = string.Format("{0} {1}", command.Attribute("key").Value, command.Value).Trim();
                if (!string.IsNullOrWhiteSpace(param))
                {
                    if (!string.IsNullOrEmpty(m_commandline))
                        m_commandline += " ";
                    m_commandline += param;
                }
            }

            return (true);
        }
    }
}
