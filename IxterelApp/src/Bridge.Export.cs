/*
 * The static side of the bridge that the export and update dialogs call from worker threads. The
 * work that needs the engine goes through the window's engine (the bridge started in the
 * foreground), with the commands the window sends elsewhere where one exists; the folder and
 * overwrite rules are checked here on the local file system. Entries and Analysis are the address
 * book's and the analysis' side of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Ixterel.App
{
    internal partial class Bridge
    {
        /// <summary>The window's engine: the last bridge started in the foreground.</summary>
        static Bridge shared;
        internal static Bridge Shared { get { return shared ?? throw new InvalidOperationException("Die Verarbeitung wurde noch nicht gestartet."); } }

        /// <summary>Sent with Create: true asks the engine not to save an unchanged analysis again.</summary>
        public static bool AvoidResave;

        /// <summary>The folder the export offers for folder (null for the default), from "export-location".</summary>
        public static string DefaultBrowseDirectory(string folder)
        {
            return Shared.Ask("export-location", new { folder }).S("directory");
        }

        /// <summary>
        /// Hands a chosen setup file and its signature to the engine's "update" check, then starts
        /// the build it reports; true when the engine started it.
        /// </summary>
        public static bool VerifyUpdateFile(string[] files)
        {
            var check = Shared.Ask("update", new { path = files[0] });
            return Shared.Ask("update", new { path = files[0], build = check.S("build") }).Yes("started");
        }

        /// <summary>A person whose pages came from a scan, so that text recognition may have erred.</summary>
        public static bool ScanLike(Dictionary<string, object> person) { return person.Yes("needsOcrReview"); }

        /// <summary>A full path to a folder that exists.</summary>
        public static bool ValidTargetFolder(string folder)
        {
            return !string.IsNullOrWhiteSpace(folder) && Path.IsPathRooted(folder) && Directory.Exists(folder);
        }

        /// <summary>
        /// True unless one folder is the other or lies inside it, compared without case. An empty
        /// second folder (no source folder known) counts as apart.
        /// </summary>
        public static bool PathsAreSeparate(string folder, string other)
        {
            if (string.IsNullOrEmpty(other)) return true;
            string a = Folder(folder), b = Folder(other);
            return !a.StartsWith(b, StringComparison.OrdinalIgnoreCase) && !b.StartsWith(a, StringComparison.OrdinalIgnoreCase);
        }
        static string Folder(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar; }

        /// <summary>
        /// True when a planned output file already exists and is not yet in the baseline stored for
        /// this schema version, so its current state must be remembered before it is replaced.
        /// </summary>
        public static bool WouldOverwrite(Dictionary<string, object>[] plan, object[] baseline, int schemaVersion)
        {
            var known = new HashSet<string>(baseline.OfType<Dictionary<string, object>>().Where(entry => entry.N("schemaVersion") == schemaVersion)
                .Select(entry => entry.S("path")), StringComparer.OrdinalIgnoreCase);
            return plan.Select(entry => entry.S("path")).Any(path => path != "" && File.Exists(path) && !known.Contains(path));
        }

        /// <summary>The engine's record of the analysed files as they are now.</summary>
        public static Dictionary<string, object> CreateBaseline(string analysis)
        {
            return Shared.Ask("baseline", new { action = "create", analysis = Parse(analysis) });
        }
        public static void Remember(Dictionary<string, object> baseline, int schemaVersion)
        {
            Shared.Ask("baseline", new { action = "remember", baseline, schemaVersion });
        }

        /// <summary>Runs the export described by spec through the engine's "process" command.</summary>
        public static Dictionary<string, object> Create(string spec, int schemaVersion)
        {
            return Shared.Ask("process", new { spec = Parse(spec), schemaVersion, avoidResave = AvoidResave });
        }

        /// <summary>Writes the export's confirmation file and returns its name.</summary>
        public static string WriteExportConfirmation(object confirmation)
        {
            return Shared.Ask("export-proof", new { kind = "confirmation", content = confirmation }).S("filename");
        }
        /// <summary>Writes the conditional-delivery list for the packages and returns its name.</summary>
        public static string WriteConditionalDelivery(string source, string outputDirectory, List<object> specs, bool vault, bool weakNames, bool notes)
        {
            return Shared.Ask("export-proof", new { kind = "conditional", source, outputDirectory, specs, vault, weakNames, notes }).S("filename");
        }

        /// <summary>
        /// Stores the exported people's contact data in the address book. contacts is
        /// {"people": "[…]"}, the list itself serialized once more.
        /// </summary>
        public static void SaveContacts(string contacts)
        {
            Shared.Ask("complete-contacts", new { entries = parser.DeserializeObject(Parse(contacts).S("people")) });
        }

        static readonly JavaScriptSerializer parser = new JavaScriptSerializer { MaxJsonLength = 80000000 };
        static Dictionary<string, object> Parse(string text) { return parser.DeserializeObject(text) as Dictionary<string, object>; }
    }

    /// <summary>The address book, which the engine keeps.</summary>
    static class Entries
    {
        /// <summary>Replaces the book's rows with book["rows"], against the revision the window last read.</summary>
        public static void Write(Dictionary<string, object> settings, Dictionary<string, object> book)
        {
            Bridge.Shared.Ask("address-book", new { action = "replace", revision = book.S("revision"), rows = Data.Rows(book, "rows") });
        }
    }

    /// <summary>The analysis of the source PDFs, which the engine makes.</summary>
    static class Analysis
    {
        /// <summary>
        /// Analyses the sources through "analyze", with imported contact lines (Excel.Open) or the
        /// last job report as input.
        /// </summary>
        public static Dictionary<string, object> Build(Dictionary<string, object> settings, IEnumerable<string> sources, object input)
        {
            return Bridge.Shared.Ask("analyze", new { paths = sources.ToArray(), contacts = input as string[], jobReport = input as Dictionary<string, object> });
        }

        /// <summary>Has the engine note the analysis as it now stands; the reply's annotation is kept with it.</summary>
        public static object Write(Dictionary<string, object> settings, Dictionary<string, object> analysis)
        {
            return Bridge.Shared.Ask("annotate", new { analysis }).S("annotation");
        }
    }
}
