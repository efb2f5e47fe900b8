/*
 * Builds the JSON messages that ask an engine either to export a drawing's blocks or to encode
 * block representations. Each item gets a fresh GUID as its conversation id and carries the API
 * key. The subclasses supply the activity name and its arguments. The shared Payload helper wraps
 * these in one object, and Status starts as ePending, the enum's first value.
 */
using Newtonsoft.Json;

namespace AcBlockIndexPipeline
{
    enum WorkItemStatus
    {
        ePending,
        eSuccess,
        eFailedInstructions
    }

    /// <summary>
    /// One job for an engine. Payload() is the JSON text sent over the websocket; the engine's
    /// Status messages name the item by its ConversationId.
    /// </summary>
    abstract class WorkItem
    {
        public string ConversationId { get; } = Guid.NewGuid().ToString();
        public WorkItemStatus Status { get; set; }
        private readonly string apiKey;

        protected WorkItem(string _apiKey)
        {
            apiKey = _apiKey;
        }

        public abstract string Payload();

        protected string Payload(string activity, object arguments)
        {
            // Anonymous-type members take the names of the fields and locals they come from, so
            // renaming apiKey, or any argument field in the subclasses, renames the JSON member
            // the engine reads.
            return JsonConvert.SerializeObject(new { conversationId = ConversationId, apiKey, activity, arguments });
        }
    }

    class BlockExport_WorkItem : WorkItem
    {
        private readonly bool useCRX;
        private readonly string dwgFile;
        private readonly string outputFolder;

        public BlockExport_WorkItem(bool _useCRX, string _apiKey, string _dwgFile, string _outputFolder) : base(_apiKey)
        {
            useCRX = _useCRX;
            dwgFile = _dwgFile;
            outputFolder = _outputFolder;
        }

        public override string Payload()
        {
            return Payload("export", new { dwgFile, outputFolder, useCRX });
        }
    }

    class BlockEncode_WorkItem : WorkItem
    {
        private readonly List<FileBlockRepresentationData> fileRepresentations;
        private readonly string outputDir;

        /// <summary>
        /// The drawing is wrapped with no MetaDataFolder, so its output folder in the payload comes
        /// only from _outputDir and is null when that is null.
        /// </summary>
        public BlockEncode_WorkItem(string _apiKey, string _dwgFile, List<BlockRepresentationData> _representations, string _outputDir)
            : this(_apiKey, new List<FileBlockRepresentationData> { new FileBlockRepresentationData() { DrawingPath = _dwgFile, Representations = _representations } }, _outputDir)
        {
        }

        public BlockEncode_WorkItem(string _apiKey, List<FileBlockRepresentationData> _fileRepresentations, string _outputDir) : base(_apiKey)
        {
            fileRepresentations = _fileRepresentations;
            outputDir = _outputDir;
        }

        /// <summary>
        /// Each drawing goes to the item's output folder where one is given, else to its own
        /// metadata folder.
        /// </summary>
        public override string Payload()
        {
            return Payload("encode", new
            {
                drawings = fileRepresentations.Select(file => new
                {
                    dwgFile = file.DrawingPath,
                    outputFolder = outputDir ?? file.MetaDataFolder,
                    representations = file.Representations
                })
            });
        }
    }
}
