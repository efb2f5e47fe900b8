/*
 * Plain data that encode work items serialize into their payloads, one representation list per
 * drawing.
 */
namespace AcBlockIndexPipeline
{
    class BlockRepresentationData
    {
        public string BlockName { get; set; }
        public string Code { get; set; }
        public string Handle { get; set; }
        public List<string> Tags { get; set; }
        public List<string> Params { get; set; }
        public string Svg { get; set; }
    }

    class FileBlockRepresentationData
    {
        public string DrawingPath { get; set; }
        /// <summary>
        /// Used as a drawing's encode output folder only when the work item has no output folder of
        /// its own.
        /// </summary>
        public string MetaDataFolder { get; set; }
        public List<BlockRepresentationData> Representations { get; set; }
    }
}
