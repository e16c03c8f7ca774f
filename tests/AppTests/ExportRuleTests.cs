/*
 * Exercises three static Bridge checks against a real temporary folder tree: ValidTargetFolder,
 * PathsAreSeparate and WouldOverwrite, with Entry building the dictionary shape that plan and
 * baseline entries share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Ixterel.App
{
    /// <summary>The folder and overwrite rules the export dialog checks before it starts.</summary>
    public class ExportRuleTests
    {
        [Fact]
        public void ExportFolderAndOverwriteRules()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), output = Path.Combine(root, "out");
            Directory.CreateDirectory(output);
            try
            {
                // Only an existing absolute folder passes; a missing, relative or empty path
                // fails.
                Assert.True(Bridge.ValidTargetFolder(output));
                Assert.False(Bridge.ValidTargetFolder(Path.Combine(root, "missing")));
                Assert.False(Bridge.ValidTargetFolder("out"));
                Assert.False(Bridge.ValidTargetFolder(""));

                // Paths count as the same or nested regardless of a trailing separator or letter
                // case.
                Assert.False(Bridge.PathsAreSeparate(Path.Combine(output, "vault"), output));
                Assert.False(Bridge.PathsAreSeparate(root, output + Path.DirectorySeparatorChar));
                Assert.False(Bridge.PathsAreSeparate(output.ToUpperInvariant(), output));
                // A sibling whose name only starts with the other's is apart.
                Assert.True(Bridge.PathsAreSeparate(output + "2", output));
                // An empty path is apart from any folder.
                Assert.True(Bridge.PathsAreSeparate(output, ""));

                string existing = Path.Combine(output, "a.pdf");
                File.WriteAllText(existing, "pdf");
                var plan = new[] { Entry(existing, 0), Entry(Path.Combine(output, "b.pdf"), 0) };
                // The plan touches a.pdf, which exists, and no baseline lists it, so an overwrite
                // is reported; b.pdf does not exist and plays no part.
                Assert.True(Bridge.WouldOverwrite(plan, new object[0], 2));
                var baseline = new object[] { Entry(existing, 2) };
                // Once a.pdf appears in a baseline stored under the current schema version 2, the
                // existing file no longer counts.
                Assert.False(Bridge.WouldOverwrite(plan, baseline, 2));
                // A baseline stored under another schema version does not count.
                Assert.True(Bridge.WouldOverwrite(plan, baseline, 3));
            }
            finally { Directory.Delete(root, true); }
        }

        static Dictionary<string, object> Entry(string path, int schemaVersion)
        {
            return new Dictionary<string, object> { { "path", path }, { "schemaVersion", schemaVersion } };
        }
    }
}
