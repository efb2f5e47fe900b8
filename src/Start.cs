using CommandLine;

namespace AcBlockIndexPipeline
{
    static class Start
    {
        /// <summary>
        /// Parses the command line (CommandLineParser prints the help on an error), loads
        /// settings.json from beside the program and runs the pipeline.
        /// </summary>
        public static int Main(string[] args)
        {
            return Parser.Default.ParseArguments<Options>(args).MapResult(opts =>
            {
                var config = IndexPipelineConfiguration.Load(Path.Combine(AppContext.BaseDirectory, "settings.json"));
                new IndexPipeline(opts, config).Run();
                return 0;
            }, errors => 1);
        }
    }
}
