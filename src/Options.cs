/*
 * Declares the command line for the CommandLineParser library, which fills these properties from
 * the arguments. Parsing fails when any of the three required options is absent. The switches
 * default to false.
 */
using CommandLine;

namespace AcBlockIndexPipeline
{
    /// <summary>
    /// The command line.
    /// </summary>
    class Options
    {
        /// <summary>
        /// Each line may be a drawing or a folder. In the tests, a folder adds only the drawings at
        /// its top level, and a path that does not exist is reported and skipped.
        /// </summary>
        [Option('l', "libraries", Required = true, HelpText = "Text file with one drawing path or folder per line.")]
        public string LibraryList { get; set; }

        [Option('e', "engines", Required = true, HelpText = "Folder that holds the exporter and encoder engines.")]
        public string EngineFolder { get; set; }

        [Option("index-version", Required = true, HelpText = "Name of the metadata version folder.")]
        public string Version { get; set; }

        [Option('r', "reports", HelpText = "Folder to copy each work item's report into.")]
        public string ReportFolder { get; set; }

        [Option("index-root", HelpText = "Root folder of the index with --local.")]
        public string IndexRoot { get; set; }

        [Option("local", HelpText = "Keep the metadata under --index-root instead of beside each drawing.")]
        public bool Local { get; set; }

        [Option('p', "partial", HelpText = "The list is partial: prune no cache folders.")]
        public bool Partial { get; set; }

        [Option('s', "skip-check", HelpText = "Reindex every drawing, whatever its cache state.")]
        public bool SkipCheck { get; set; }

        [Option('v', "verbose", HelpText = "Print the libraries, the files to index, payloads and engine messages.")]
        public bool Verbose { get; set; }
    }
}
