/*
 * Reads the run settings from a JSON file with Newtonsoft.Json, which fills each property from the
 * matching JSON member; the two engine settings use the launcher library's DasLocalConfiguration
 * type.
 */
using AcDasLocalLauncherLib;
using Newtonsoft.Json;

namespace AcBlockIndexPipeline
{
    enum IndexMode
    {
        PerDrawing,
        BatchIncremental
    }

    /// <summary>
    /// The settings, read from settings.json beside the program.
    /// </summary>
    class IndexPipelineConfiguration
    {
        public IndexMode Mode { get; set; }
        public bool CRXExporter { get; set; }
        public int EncodeBatchSize { get; set; }
        public DasLocalEngines DasLocal { get; set; }

        public static IndexPipelineConfiguration Load(string settingsFile)
        {
            // Members absent from the JSON keep their defaults: Mode becomes PerDrawing, the
            // enum's first value, and EncodeBatchSize becomes zero.
            return JsonConvert.DeserializeObject<IndexPipelineConfiguration>(File.ReadAllText(settingsFile));
        }
    }

    class DasLocalEngines
    {
        public DasLocalConfiguration Exporter { get; set; }
        public DasLocalConfiguration Encoder { get; set; }
    }
}
