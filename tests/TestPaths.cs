using System;
using System.IO;
using System.Runtime.CompilerServices;

// Several jobs change process-wide state (the current directory, the Logger's switches): the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The repo's SPLAT model folder and stand-in folder, and whether this run remakes the committed models from their training files
    /// (SPLAT_REMAKE_MODELS=1; see the README).
    /// </summary>
    static class TestPaths
    {
        /// <summary>
        /// The path is resolved from this source file, not from the current directory, which some
        /// tests change while running.
        /// </summary>
        public static string ModelDir { get { return Path.GetFullPath(Path.Combine(TestsDir(), "..", "002_SplatLibrary", "models")); } }

        public static string StubsDir { get { return Path.GetFullPath(Path.Combine(TestsDir(), "..", "stubs")); } }

        public static bool RemakeModels { get { return Environment.GetEnvironmentVariable("SPLAT_REMAKE_MODELS") == "1"; } }

        /// <summary>
        /// CallerFilePath is fixed when the file is compiled, so the tests expect the source tree
        /// to be where it was built.
        /// </summary>
        static string TestsDir([CallerFilePath] string here = null)
        {
            return Path.GetDirectoryName(here);
        }
    }
}
