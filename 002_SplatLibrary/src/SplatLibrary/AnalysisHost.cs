using System.Collections.Generic;
using System;
using System.Linq;
using System.IO;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Reflection;
using System.Diagnostics;
using System.ComponentModel.Composition.Primitives;

namespace Microsoft.Research.Nlp
{
    /// <summary>
    /// Holds one AnalysisMediator per language. Keys are stored lowercased and trimmed, and lookups
    /// normalize the same way, so "EN " finds "en".
    /// </summary>
    public class AnalysisHost : IAnalysisHost
    {
        [ImportMany(typeof(IAnalyzerFactory))]
        private IEnumerable<IAnalyzerFactory> _factories;
        Dictionary<string, AnalysisMediator> m_languageMediators = new Dictionary<string, AnalysisMediator>();
        private string m_modelDir;

        /// <summary>
        /// The default catalog directory is the folder holding the executing assembly.
        /// </summary>
        public AnalysisHost(string modelDir) : this(modelDir, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)) { }

        public AnalysisHost(string modelDir, string catalogDir)
        {
            m_modelDir = modelDir;
            var catalog = new SafeDirectoryCatalog(catalogDir);
            var container = new CompositionContainer(catalog);
            // ComposeParts fills _factories from the catalog, so it must run before the loop below
            // reads it.
            container.ComposeParts(this);

            foreach (var factory in _factories)
            {
                Trace.TraceInformation("Found factory " + factory.GetType().FullName);
                // A factory may list several (language, name) pairs. Each is registered
                // separately, so one factory can serve several languages or names.
                foreach (var a in factory.Analyses)
                {
                    Trace.TraceInformation("Registering " + a.Item1 + " " + a.Item2);
                    RegisterAnalyzerFactory(a.Item1, a.Item2, factory);
                }
            }
        }

        #region IAnalysisHost Members

        public IEnumerable<string> Languages
        {
            get { return m_languageMediators.Select(p => p.Key); }
        }

        public IEnumerable<string> Analyzers(string language)
        {
            AnalysisMediator analyzers;
            if (!m_languageMediators.TryGetValue(language.ToLower().Trim(), out analyzers))
            {
                throw new UnsupportedLanguageException(language);
            }

            return analyzers.Analyzers();
        }

        public IAnalysisBag CreateAnalysis(string language, string input)
        {
            AnalysisMediator analyzers;
            if (!m_languageMediators.TryGetValue(language.ToLower().Trim(), out analyzers))
            {
                throw new UnsupportedLanguageException(language);
            }

            return new AnalysisBag(input, analyzers);
        }

        public void RegisterAnalyzerFactory(string language, AnalysisName name, IAnalyzerFactory a)
        {
            language = language.ToLower().Trim();
            language = language.ToLowerInvariant();
            AnalysisMediator analyzers;
            if (!m_languageMediators.TryGetValue(language, out analyzers))
            {
                // The mediator for a language is created on the first registration for it. Its
                // models live under modelDir/<language>.
                m_languageMediators[language] = analyzers = new AnalysisMediator(language, m_modelDir);
            }
            analyzers.RegisterAnalyzerFactory(name, a);
        }

        #endregion
    }

    /// <summary>
    /// Per-language registry of factories and of analyzers already created from them. Analyzers are
    /// created lazily, on the first demand that no existing analyzer matches.
    /// </summary>
    internal class AnalysisMediator
    {
        List<KeyValuePair<AnalysisName, IAnalyzerFactory>> m_factories;
        List<KeyValuePair<AnalysisName, Action<IAnalysisBag>>> m_analyzers;
        string m_language;
        string m_modelDir;

        public AnalysisMediator(string language, string modelDir)
        {
            m_language = language;
            m_modelDir = modelDir;
            m_factories = new List<KeyValuePair<AnalysisName, IAnalyzerFactory>>();
            m_analyzers = new List<KeyValuePair<AnalysisName, Action<IAnalysisBag>>>();
        }

        internal void RegisterAnalyzerFactory(AnalysisName n, IAnalyzerFactory f)
        {
            m_factories.Add(new KeyValuePair<AnalysisName, IAnalyzerFactory>(n, f));
            // Make sure more specific factories are tried first:
            m_factories.Sort((a, b) => a.Key.CompareTo(b.Key));
        }

        /// <summary>
        /// Existing analyzers are tried first. A factory is instantiated only when none match, and
        /// the lookup is then retried. If it still fails, UndefinedAnalyzerException is thrown.
        /// </summary>
        internal void Demand(IAnalysisBag b, AnalysisName n)
        {
            if (GetAnalysis(b, n))
                return;

            if (InstantiateAnalyzers(n) && GetAnalysis(b, n))
                return;

            throw new UndefinedAnalyzerException("Can't find analyzer to match request " + n);
        }

        /// <summary>
        /// Runs only the first matching analyzer in sorted order. True means an analyzer ran, not
        /// that it actually provided the requested name into the bag.
        /// </summary>
        bool GetAnalysis(IAnalysisBag b, AnalysisName n)
        {
            foreach (var a in m_analyzers)
            {
                if (a.Key.IsInstantiationOf(n))
                {
                    a.Value(b);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the first matching factory is used. The new analyzer may serve several names, and
        /// all of them are registered, so later demands for any of them reuse this one instance.
        /// For language "en" the analyzer gets modelDir/en.
        /// </summary>
        bool InstantiateAnalyzers(AnalysisName n)
        {
            foreach (var kvp in m_factories)
            {
                if (kvp.Key.IsInstantiationOf(n))
                {
                    Trace.TraceInformation("Creating analyzer from factory for type " + kvp.Key);
                    var analyzer = kvp.Value.CreateAnalyzer(m_language, Path.Combine(m_modelDir, m_language));
                    bool matched = false;
                    foreach (var name in analyzer.Name)
                    {
                        if (name.IsInstantiationOf(n))
                            matched = true;
                        Trace.TraceInformation("Added analyzer for " + name);
                        m_analyzers.Add(new KeyValuePair<AnalysisName, Action<IAnalysisBag>>(name, analyzer.Analyze));
                    }

                    // Keeps analyzers in the same CompareTo order as the factories, so GetAnalysis
                    // also tries more specific names first.
                    m_analyzers.Sort(((x, y) => x.Key.CompareTo(y.Key)));

                    // By this point the analyzer's names are already registered even though none
                    // matched the request.
                    if (!matched)
                    {
                        throw new Exception("Factory said it would provide analysis but did not.");
                    }
                    Trace.TraceInformation("done creating.");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lists factory names, so analyzers that have never been instantiated are included.
        /// </summary>
        internal IEnumerable<string> Analyzers()
        {
            return m_factories.Select(p => p.Key.ToString());
        }
    }

    /// <summary>
    /// This class is the one-stop shopping location for the SPLAT analysis library.
    /// </summary>
    public sealed class HostFactory
    {

        /// <summary>
        /// Create an IAnalysisHost which can be used to create any number of IAnalysis objects.
        /// Uses the model directory defined by the SPLAT_MODEL_DIR environment variable.
        /// </summary>
        public static AnalysisHost CreateHost()
        {
            return CreateHost(Environment.GetEnvironmentVariable("SPLAT_MODEL_DIR"));
        }

        /// <summary>
        /// Create an IAnalysisHost which can be used to create any number of IAnalysis objects.
        /// </summary>
        /// <param name="modelDir">Path to folder in which language models will be found.
        /// If this is null we use the current directory.  It may be an absolute
        /// or a path relative to the current directory.</param>
        /// <returns>Handle to the analysis engine.</returns>
        public static AnalysisHost CreateHost(string modelDir)
        {
            // A null or empty model directory falls back to the current directory as it is at call
            // time.
            if (string.IsNullOrEmpty(modelDir))
            {
                Trace.TraceInformation("Model directory is null");
                modelDir = Environment.CurrentDirectory;
            }

            // This setting is static, so creating any host turns off console output from the
            // logger for the whole process.
            Common.Utils.Logger.WriteToConsole = false;
            return new AnalysisHost(modelDir);
        }

        /// <summary>
        /// Create an IAnalysisHost which can be used to create any number of IAnalysis objects.
        /// Allows client to explicitly specify a catalog directory to search for additional plugins
        /// </summary>
        /// <param name="modelDir">Path to folder in which language models will be found.
        /// If this is null we use the current directory.  It may be an absolute
        /// or a path relative to the current directory.</param>
        /// <param name="catalogDir">Path to folder in which to start catalogging additional plugins</param>
        /// <returns>Handle to the analysis engine.</returns>
        public static AnalysisHost CreateHost(string modelDir, string catalogDir)
        {
            if (string.IsNullOrEmpty(modelDir))
            {
                Trace.TraceInformation("Model directory is null");
                modelDir = Environment.CurrentDirectory;
            }

            Common.Utils.Logger.WriteToConsole = false;
            return new AnalysisHost(modelDir, catalogDir);
        }
    }

    /// <summary>
    /// Skips dll's containing unacceptable types instead of failing catalog
    /// </summary>
    public class SafeDirectoryCatalog : ComposablePartCatalog
    {
        private readonly AggregateCatalog _catalog;

        /// <summary>
        /// Initializes a new instance of the <see cref="SafeDirectoryCatalog"/> class.
        /// </summary>
        /// <param name="directory">The directory.</param>
        public SafeDirectoryCatalog(string directory)
        {
            // Searches all subdirectories for DLLs, not just the top folder.
            var fileList = Directory.EnumerateFiles(directory, "*.dll", SearchOption.AllDirectories);

            _catalog = new AggregateCatalog();

            foreach (var item in fileList)
            {
                try
                {
                    // A DLL that fails to load is logged and skipped, so one bad assembly does not
                    // stop composition of the others.
                    var asmCat = new AssemblyCatalog(item);

                    // Assemblies that export no parts are left out of the aggregate.
                    if (asmCat.Parts.ToList().Count > 0)
                        _catalog.Catalogs.Add(asmCat);
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("When cataloging SPLAT providers, could not load DLL " + item + ": " + ex);
                }
            }
        }

        /// <summary>
        /// Gets the part definitions that are contained in the catalog.
        /// </summary>
        /// <value>The parts.</value>
        /// <returns>A <see cref="T:System.Linq.IQueryable`1"></see> 
        /// of <see cref="T:ComposablePartDefinition"></see> contained in the catalog.</returns>
        public override IQueryable<ComposablePartDefinition> Parts
        {
            get
            {
                return _catalog.Parts;
            }
        }
    }
}
