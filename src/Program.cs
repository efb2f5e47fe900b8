/*
 * Builds and refreshes a per-drawing metadata cache for DWG and DWT drawings by driving local
 * exporter and encoder services over WebSockets. IndexPipeline.Run reads a list of files and
 * folders and expands it to drawings. It maps each drawing to a metadata folder and keeps only
 * those drawings whose result.json or encode.cbor is missing or whose stored checksum no longer
 * matches. Unless partial mode is set, cache folders beside the listed ones that belong to no
 * listed drawing are deleted. The remaining drawings are exported and then encoded, either each
 * drawing on its own in parallel or through a producer/consumer queue that groups exported
 * representations into encoder batches. Each service call sends one JSON work item and reads
 * status messages until that item reports a final state.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using AcDasLocalLauncherLib;
using System.Linq;
using Newtonsoft.Json;
using System.Threading;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;

namespace AcBlockIndexPipeline
{
    /// <summary>
    /// Holds the command-line options and the pipeline configuration; Run performs every stage in
    /// order, from reading the library list to encoding.
    /// </summary>
    class IndexPipeline
    {
        private Options opts;
        private IndexPipelineConfiguration config;
        public IndexPipeline(Options _opts, IndexPipelineConfiguration _config)
        {
            opts = _opts;
            config = _config;
            // Logger.Instance is shared, so this sets the verbosity for all logging from here on,
            // not only for this pipeline.
            Logger.Instance.Verb = opts.Verbose;
        }
        
        public void Run()
        {    
            // Each line of the list file is one library entry, either a drawing path or a folder;
            // a blank line falls through to the "does not exist" branch in ExpandLibraries.
            List<string> libraryList = File.ReadAllLines(opts.LibraryList).ToList();
            Logger.Instance.Log("Libraries:");
            Logger.Instance.Log(string.Join("\n", libraryList));

            List<string> dwgFiles = ExpandLibraries(libraryList);
            Logger.Instance.Log($"\nFound {dwgFiles.Count} DWG Files");
            
            (List<string> filesToIndex, List<string> dwgMetaDataFolders) = ValidateFiles(dwgFiles);
            // Cache cleanup needs the metadata folders of all listed drawings, valid ones
            // included, so it runs before the early return for an empty index list.
            if (!opts.Partial)
            {
                CleanCache(dwgMetaDataFolders);
            }

            if (filesToIndex.Count == 0)
            {
                Logger.Instance.Log("No files to (re)index.");
                return;
            }
            
            Logger.Instance.Log("\nFilesToIndex:");
            Logger.Instance.Log(string.Join("\n", filesToIndex));
            
            // Blocks until every drawing has been exported and encoded; per-drawing failures are
            // caught and printed inside, so they do not stop the other drawings.
            IndexFiles(filesToIndex);
        }

        private List<string> ExpandLibraries(List<string> libraryList)
        {         
            // Expand library entries into a flat list of DWG files
            List<string> dwgFiles = new List<string>();
            foreach (var file in libraryList)
            {
                // A direct file entry is taken as is, without the extension filter that is applied
                // to folder contents.
                if (File.Exists(file))
                {
                    dwgFiles.Add(file);
                }
                else if (Directory.Exists(file))
                {
                    // Only the folder's top level is searched. The "*.dw?" pattern narrows the
                    // listing but also admits other extensions such as .dwf, so the EndsWith
                    // checks keep only .dwg and .dwt, ignoring case.
                    dwgFiles.AddRange(
                        Directory
                            .EnumerateFiles(file, "*.dw?", SearchOption.TopDirectoryOnly)
                            .Where(file =>
                                file.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) ||
                                file.EndsWith(".dwt", StringComparison.OrdinalIgnoreCase)
                            )
                    );
                }
                else
                {
                    Logger.Instance.Log(file + " does not exist, skipped.");
                }
            }

            return dwgFiles;
        }

        private (List<string>,List<string>) ValidateFiles(List<string> dwgFiles)
        {
            var dwgMetaDataFolders = new List<string>();
            var filesToIndex = new List<string>();
            
            foreach (var dwgFile in dwgFiles)
            {
                var dwgMetaDataFolder = GetDrawingMetadataFolder(dwgFile);
                // Every drawing adds its folder here, valid or not, because CleanCache treats this
                // list as the set of folders to keep.
                dwgMetaDataFolders.Add(dwgMetaDataFolder);
                
                // SkipCheck forces every drawing to be reindexed; otherwise a drawing is queued
                // only when its cached results are missing or stale.
                if (opts.SkipCheck || !IsMetaDataValid(dwgMetaDataFolder, dwgFile))
                {
                    filesToIndex.Add(dwgFile);
                }
            }

            return (filesToIndex, dwgMetaDataFolders);
        }

        /// <summary>
        /// Returns true only when both cache files exist and result.json's Header.Checksum string
        /// equals Utils.SHA1Hash(dwgFile); any read, parse or lookup error, such as a missing
        /// Header or Checksum property, is logged and yields false, so the drawing is reindexed.
        /// </summary>
        private bool IsMetaDataValid(string dwgMetaDataFolder, string dwgFile)
        {
            // Drawing is valid if both encode.cbor and result.json exist with valid checksum
            var resultJsonFile = Path.Combine(dwgMetaDataFolder, "result.json");
            var encodeCbor = Path.Combine(dwgMetaDataFolder, "encode.cbor");
            
            FileInfo resultJsonFI = new FileInfo(resultJsonFile);
            if (!resultJsonFI.Exists)
            {
                return false;
            }
            
            FileInfo encodeCborFI = new FileInfo(encodeCbor);
            if (!encodeCborFI.Exists)
            {
                return false;
            }

            try
            {
                // The using block disposes the JsonDocument, which holds pooled buffers, once the
                // comparison is done.
                using (var jsonDoc = JsonDocument.Parse(File.ReadAllText(resultJsonFile)))
                {
                    var checkSumElement = jsonDoc.RootElement.GetProperty("Header").GetProperty("Checksum");
                    var checkSum = Utils.SHA1Hash(dwgFile);
                    // GetString throws if Checksum is not a JSON string, and that case also lands
                    // in the catch below.
                    return checkSumElement.GetString() == checkSum;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Log("DEBUG: read JSON error(" + resultJsonFile + "): " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Maps a drawing to its cache folder and creates it if needed, so callers can count on the
        /// folder existing. In local mode the folder name is a hash of the full path bytes under
        /// IndexRoot/Version; otherwise the folder sits next to the drawing. Example: D:\lib\a.dwg
        /// with version v1 gives D:\lib\.blocksMetadata\v1\a.dwg.
        /// </summary>
        private string GetDrawingMetadataFolder(string dwgFile)
        {
            string dwgMetaDataFolder = null;
            if (opts.Local)
            {
                dwgMetaDataFolder = Path.Combine(opts.IndexRoot, opts.Version, Utils.SHA1Hash(Encoding.UTF8.GetBytes(dwgFile)));
            }
            else
            {
                dwgMetaDataFolder = Path.Combine(Path.GetDirectoryName(dwgFile), ".blocksMetadata", opts.Version, Path.GetFileName(dwgFile));
            }

            // CreateDirectory does nothing when the folder already exists, so calling this again
            // for the same drawing during indexing returns the same folder.
            Directory.CreateDirectory(dwgMetaDataFolder);
            return dwgMetaDataFolder;
        }

        /// <summary>
        /// Deletes cache folders that share a parent with a listed drawing's metadata folder but
        /// belong to no listed drawing. Example: with a.dwg and b.dwg listed from D:\lib and a
        /// leftover D:\lib\.blocksMetadata\v1\old.dwg, parent v1 lists all three, a.dwg and b.dwg
        /// are removed from that list, and old.dwg is deleted.
        /// </summary>
        private void CleanCache(List<string> dwgMetaDataFolders)
        {
            // Clean up extraneous cache data
            Dictionary<string, List<string>> cachedResults = new Dictionary<string, List<string>>();
            foreach (var mdFolder in dwgMetaDataFolders)
            {
                var rootFolder = Path.GetDirectoryName(mdFolder);
                if ( !cachedResults.ContainsKey(rootFolder) )
                {
                    // Each parent is listed only once. ValidateFiles has already created the
                    // current folders, so they appear in this listing and are removed from it
                    // below.
                    cachedResults[rootFolder] = new List<string>( Directory.GetDirectories(rootFolder) );
                }
                // Removal uses exact string comparison, so a folder is kept only when the listed
                // path string matches the one GetDrawingMetadataFolder built.
                cachedResults[rootFolder].Remove(mdFolder);
            }

            // Delete extraneous cache folders
            foreach ( var folders in cachedResults.Values )
            {
                folders.ForEach(folder =>
                {
                    Logger.Instance.Log("Deleting " + folder);
                    // A failed delete is logged and the remaining folders are still processed.
                    try
                    {
                        Directory.Delete(folder, recursive: true);
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Log("Failed to delete " + folder + ", " + e.Message);
                    }
                });
            }
        }
        
        /// <summary>
        /// Wait blocks the calling thread until the chosen pipeline finishes; an exception that
        /// escapes it is raised wrapped in an AggregateException.
        /// </summary>
        private void IndexFiles(List<string> filesToIndex)
        {
            // IndexFiles mode is batch/incremental.
            if ( config.Mode == IndexMode.BatchIncremental )
            {
                BatchIndex(filesToIndex).Wait();
                return;
            }
            
            // IndexFiles mode is per drawing.
            PerDrawingProcess(filesToIndex).Wait();
        }
        
        /// <summary>
        /// Runs the exports concurrently as producers and encodes their results in batches as a
        /// single consumer. The BlockingCollection passes each drawing's representations from the
        /// export tasks to the loop below.
        /// </summary>
        private async Task BatchIndex( List<string> filesToIndex )
        {
            using (var blockingCollection = new BlockingCollection<FileBlockRepresentationData>())
            {
                // Produce all extract blocks tasks on one thread
                var producerTask = Task.Run(async () =>
                {
                    // All exports start at once through Task.WhenAll. Each lambda catches its own
                    // exceptions, so a failing drawing does not fault the producer and the other
                    // drawings still reach the queue.
                    await Task.WhenAll(filesToIndex.Select(async file =>
                    {
                        try
                        {
                            var dwgMetaDataFolder = GetDrawingMetadataFolder(file);
                            await ExportBlocks(opts.EngineFolder, config.DasLocal.Exporter, config.CRXExporter, file, dwgMetaDataFolder, opts.ReportFolder);
                            // Representations are read from the result.json that the export has
                            // just written into the metadata folder.
                            var list = GetBlockRepresentations(file, GetResultJsonFile(dwgMetaDataFolder));
                            blockingCollection.Add(new FileBlockRepresentationData()
                            {
                                DrawingPath = file,
                                MetaDataFolder = dwgMetaDataFolder,
                                Representations = list
                            });
                            return Task.CompletedTask;
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine($"extract {file} failed ({e.Message})");
                            return Task.CompletedTask;
                        }
                    }));
                    // Without this call GetConsumingEnumerable would never end and the consumer
                    // loop would wait forever; it must come after every export has finished.
                    blockingCollection.CompleteAdding();
                });

                // Consume and batch the encoding
                List<FileBlockRepresentationData> fileReprList = new List<FileBlockRepresentationData>();
                // The counter holds block representations, not drawings, because EncodeBatchSize
                // limits the representations sent per encoder call.
                int reprCount = 0;
                // The foreach blocks this thread while it waits for items; it ends only after
                // CompleteAdding, once the queue is drained.
                foreach (var item in blockingCollection.GetConsumingEnumerable())
                {
                    // The threshold is checked before the next drawing is added, so a batch goes
                    // out only when another drawing arrives after the size is reached, and a batch
                    // can exceed the size. Example with size 100 and drawings of 60, 50 and 30: 60
                    // and 50 make 110, the third item triggers encoding of those two, and 30 is
                    // left for the final call below.
                    if ( reprCount >= config.EncodeBatchSize )
                    {
                        await BlockEncoder(opts.EngineFolder, config.DasLocal.Encoder, fileReprList, opts.ReportFolder);
                        Logger.Instance.Log("Output: " + string.Join(",", fileReprList.Select(i => i.DrawingPath)));
                        fileReprList.Clear();
                        reprCount = 0;
                    }
                    fileReprList.Add(item);
                    reprCount += item.Representations.Count;
                }

                // Sends whatever is left once the queue is completed, including runs where the
                // threshold was never reached.
                if (fileReprList.Count > 0)
                {
                    await BlockEncoder(opts.EngineFolder, config.DasLocal.Encoder, fileReprList, opts.ReportFolder);
                    Logger.Instance.Log("Remain: " + string.Join(",", fileReprList.Select(i => i.DrawingPath)));
                }
                
                // Awaited inside the using block so the collection is not disposed while the
                // producer may still hold it, and so any exception from the producer task is
                // raised here.
                await producerTask;
            }
        }


        /// <summary>
        /// All drawings run concurrently, each exported and then encoded within its own task. The
        /// encoder reads the result.json that the export writes, so the two awaits must stay in
        /// this order.
        /// </summary>
        private async Task PerDrawingProcess( List<string> fileList )
        {        
            await Task.WhenAll( fileList.Select(
                async file =>
                {
                    try
                    {
                        // Extract block svg and metadata:
                        var dwgMetaDataFolder = GetDrawingMetadataFolder(file);
                        await ExportBlocks(opts.EngineFolder, config.DasLocal.Exporter, config.CRXExporter, file, dwgMetaDataFolder, opts.ReportFolder);

                        // Encode block svg into blockCodes
                        await BlockEncoder(opts.EngineFolder, config.DasLocal.Encoder, file, dwgMetaDataFolder, opts.ReportFolder);
                        return Task.CompletedTask;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"extract {file} failed ({e.Message})");
                        return Task.CompletedTask;
                    }
                }));
        }
        
        /// <summary>
        /// Copies a work item's report into reportFolder and creates the folder if needed; nothing
        /// happens when either path is empty or the report file does not exist.
        /// </summary>
        private static void copyReportFile(string reportFolder, string reportFile)
        {
            if (!String.IsNullOrEmpty(reportFolder) && !String.IsNullOrEmpty(reportFile) && File.Exists(reportFile))
            {
                if (!Directory.Exists(reportFolder))
                {
                    Directory.CreateDirectory(reportFolder);
                }
                // File.Copy is called without overwrite, so a file of the same name already in
                // reportFolder makes it throw.
                File.Copy(reportFile, Path.Combine(reportFolder, Path.GetFileName(reportFile)));
            }
        }

        /// <summary>
        /// Gets a WebSocket host and API key from AcDasLocalLauncher for the exporter configuration
        /// and sends one BlockExport_WorkItem for the drawing. It returns once StartReceivingAsync
        /// sees that item reach a final status and closes the socket.
        /// </summary>
        private static async Task ExportBlocks(string engineFolder, DasLocalConfiguration config, bool bUseCRX, string dwgFile, string dwgMetaDataFolder, string reportFolder)
        {           
            // Launch DasLocalExporter
            var (wsHost, ApiKey, p) = AcDasLocalLauncher.Instance.Launch(engineFolder, config);

            var uri = new Uri(wsHost);

            using var client = new ClientWebSocket();
            await client.ConnectAsync(uri, CancellationToken.None);

            var blockExportWorkItem = new BlockExport_WorkItem(bUseCRX, ApiKey, dwgFile, dwgMetaDataFolder);
            var exportBlockWorkItems = new Dictionary<string, WorkItem>();
            // Work items are tracked by ConversationId because status messages identify their work
            // item only by that id.
            exportBlockWorkItems[blockExportWorkItem.ConversationId] = blockExportWorkItem;
            var submitJson = blockExportWorkItem.Payload();
            Logger.Instance.Log(submitJson);

            ArraySegment<byte> bytesToSend = new ArraySegment<byte>(Encoding.UTF8.GetBytes(submitJson));
            // The whole payload is sent as one text message, with endOfMessage set to true.
            await client.SendAsync(bytesToSend, WebSocketMessageType.Text, true, CancellationToken.None);

            // The updater records each status and copies the report. It returns true once every
            // tracked item is in eSuccess or eFailedInstructions, which tells the receive loop to
            // close. With one item this happens at its first success, failedInstructions,
            // cancelled or unrecognised status.
            await StartReceivingAsync(client, (conversationId, status, reportFile) =>
            {
                var wi = exportBlockWorkItems[conversationId];
                if (wi != null)
                {
                    wi.Status = status;
                }

                copyReportFile(reportFolder, reportFile);
                
                return exportBlockWorkItems.Values.All(i =>
                    i.Status == WorkItemStatus.eSuccess || i.Status == WorkItemStatus.eFailedInstructions);
            });

            Console.WriteLine("ExportBlocks Done: " + dwgFile);
        }

        /// <summary>
        /// Batch overload: encodes the representations of several drawings in one work item. No
        /// output folder is passed, whereas the per-drawing overload passes the drawing's metadata
        /// folder.
        /// </summary>
        private static async Task BlockEncoder(string engineFolder, DasLocalConfiguration config, List<FileBlockRepresentationData> fileReprList, string reportFolder)
        {
            
            // Launch DasLocalEncoder
            var (wsHost, ApiKey, p) = AcDasLocalLauncher.Instance.Launch(engineFolder, config);

            var uri = new Uri(wsHost);

            using var client = new ClientWebSocket();
            await client.ConnectAsync(uri, CancellationToken.None);

            var encodeBlockWorkItems = new Dictionary<string, WorkItem>();
            var drawingEncodeWorkItem = CreateDrawingEncodeWorkItem(fileReprList, ApiKey);
            encodeBlockWorkItems[drawingEncodeWorkItem.ConversationId] = drawingEncodeWorkItem;
            var encoderJson = drawingEncodeWorkItem.Payload();
            Logger.Instance.Log(encoderJson);

            ArraySegment<byte> bytesToSend = new ArraySegment<byte>(Encoding.UTF8.GetBytes(encoderJson));
            await client.SendAsync(bytesToSend, WebSocketMessageType.Text, true, CancellationToken.None);

            // Same completion rule as in ExportBlocks: the socket closes once the single encode
            // work item reports a final status.
            await StartReceivingAsync(client, (conversationId, status, reportFile) =>
            {
                var wi = encodeBlockWorkItems[conversationId];
                if (wi != null)
                {
                    wi.Status = status;
                }

                copyReportFile(reportFolder, reportFile);
                
                return encodeBlockWorkItems.Values.All(i =>
                    i.Status == WorkItemStatus.eSuccess || i.Status == WorkItemStatus.eFailedInstructions);
            });

            Logger.Instance.Log("EncodeBlocks Done: " +
                                string.Join(",", fileReprList.Select(i => i.DrawingPath)));
        }

        /// <summary>
        /// Per-drawing overload: reads the representations from the drawing's result.json, so
        /// ExportBlocks must have run first; if result.json is absent, the work item carries an
        /// empty list.
        /// </summary>
        private static async Task BlockEncoder(string engineFolder, DasLocalConfiguration config, string dwgFile, string dwgMetaDataFolder, string reportFolder)
        {
        
            // Launch DasLocalEncoder
            var (wsHost, ApiKey, p) = AcDasLocalLauncher.Instance.Launch(engineFolder, config);

            var uri = new Uri(wsHost);

            using var client = new ClientWebSocket();
            await client.ConnectAsync(uri, CancellationToken.None);

            var encodeBlockWorkItems = new Dictionary<string, WorkItem>();
            var resultJsonFile = GetResultJsonFile(dwgMetaDataFolder);
            var representations = GetBlockRepresentations(dwgFile, resultJsonFile);
            var drawingEncodeWorkItem = CreateDrawingEncodeWorkItem(dwgFile, representations, ApiKey, dwgMetaDataFolder);
            encodeBlockWorkItems[drawingEncodeWorkItem.ConversationId] = drawingEncodeWorkItem;
            var encoderJson = drawingEncodeWorkItem.Payload();
            Logger.Instance.Log(encoderJson);

            ArraySegment<byte> bytesToSend = new ArraySegment<byte>(Encoding.UTF8.GetBytes(encoderJson));
            await client.SendAsync(bytesToSend, WebSocketMessageType.Text, true, CancellationToken.None);

            await StartReceivingAsync(client, (conversationId, status, reportFile) =>
            {
                var wi = encodeBlockWorkItems[conversationId];
                if (wi != null)
                {
                    wi.Status = status;
                }

                copyReportFile(reportFolder, reportFile);

                return encodeBlockWorkItems.Values.All(i =>
                    i.Status == WorkItemStatus.eSuccess || i.Status == WorkItemStatus.eFailedInstructions);
            });

            Logger.Instance.Log("EncodeBlocks Done: " + dwgFile);
        }

        /// <summary>
        /// Both indexing paths use this to find the export output inside a metadata folder.
        /// </summary>
        private static string GetResultJsonFile(string dwgMetaDataFolder)
        {
            // CreateWorkItems against result.json file
            return Path.Combine(dwgMetaDataFolder, "result.json");
        }

        /// <summary>
        /// With object as the target type, Newtonsoft leaves nested objects and arrays as JObject
        /// and JArray. This converts them into Dictionary&lt;string, object&gt; and
        /// List&lt;object&gt; at every depth, so GetBlockRepresentations can use plain "as" casts.
        /// </summary>
        private static IDictionary<string, object> Deserialize(string data)
        {
            return DeserializeData(JsonConvert.DeserializeObject<Dictionary<string, object>>(data));
        }

        /// <summary>
        /// Changes the given dictionary in place and returns that same instance; values that are
        /// neither JObject nor JArray are left as they are.
        /// </summary>
        private static IDictionary<string, object> DeserializeData(Dictionary<string, object> data)
        {
            // Update every JToken to the corresponding Object using a copy of the Keys
            foreach (var key in data.Keys.ToArray())
            {
                // is JToken, it means the Key references a nested object
                var value = data[key];
                if (value is Newtonsoft.Json.Linq.JObject jObject)
                {
                    // Deserialize the nested JToken and update the Object corresponding to this key
                    data[key] = DeserializeData(jObject);
                }
                else if (value is Newtonsoft.Json.Linq.JArray jArray)
                {
                    data[key] = DeserializeData(jArray);
                }
            }
            return data;
        }

        /// <summary>
        /// ToObject converts only the top level, so its result goes back through the dictionary
        /// overload to convert the deeper JObject and JArray values.
        /// </summary>
        private static IDictionary<string, object> DeserializeData(Newtonsoft.Json.Linq.JObject data)
        {
            // Use the ToObject extension method to convert The JToken (JObject) to a Dictionary
            return DeserializeData(data.ToObject<Dictionary<string, object>>());
        }

        /// <summary>
        /// Returns a List&lt;object&gt; whose nested objects and arrays are converted recursively.
        /// Example: the array [[1,2],{"a":3}] becomes a list holding a List&lt;object&gt; and a
        /// Dictionary&lt;string, object&gt;.
        /// </summary>
        private static IList<object> DeserializeData(Newtonsoft.Json.Linq.JArray data)
        {
            var result = data.ToObject<List<object>>();
            // Iterate the IList and Deserialize any JToken to the corresponding object
            for (int i = 0; i < result.Count; i++)
            {
                var item = result[i];
                // if the item is a JToken, deserialize it and update the value in the result list at index i
                if (item is Newtonsoft.Json.Linq.JObject jObject)
                {
                    result[i] = DeserializeData(jObject);
                }
                // if the item is an JArray (which is generated by default when the Json have an array containing other nested arrays)
                // Update the value in the result list at index i by the IList returned by the recursive call to the DeserializeData overload which handles IList deserialization
                else if (item is Newtonsoft.Json.Linq.JArray jArray)
                {
                    result[i] = DeserializeData(jArray);
                }
            }
            return result;
        }

        private static BlockEncode_WorkItem CreateDrawingEncodeWorkItem(string dwgFileName,
            List<BlockRepresentationData> representations, string apiKey, string outputDir)
        {
            return new BlockEncode_WorkItem(apiKey, dwgFileName, representations, outputDir);
        }

        private static BlockEncode_WorkItem CreateDrawingEncodeWorkItem(List<FileBlockRepresentationData> fileRepresentations, string apiKey)
        {
            return new BlockEncode_WorkItem(apiKey, fileRepresentations, null);
        }

        /// <summary>
        /// Keys that start with '*' take the block's own handle; all other keys are used as the
        /// handle. The dictionary is shared across blocks and keyed by handle, so a later
        /// representation with the same handle replaces an earlier one.
        /// </summary>
        private static void GetBlockRepresentationsFromBlock(string folderPath, string blockName, Dictionary<string, object> blockValue, Dictionary<string, BlockRepresentationData> blocks)
        {
            // handle, tags and represents are read with the dictionary indexer, so a block that
            // lacks any of these keys throws KeyNotFoundException. A tags value that is null or
            // not an array gives null Tags.
            var handle = blockValue["handle"] as string;
            var tags = (blockValue["tags"] as IEnumerable<object>)?.Select(t => t?.ToString()).ToList();
            // represents must be a JSON object; each of its entries becomes one representation.
            foreach (var kvp in blockValue["represents"] as Dictionary<string, object>)
            {
                // Example: block handle "1F" with represents keys "*" and "2A" yields
                // representations with handles "1F" and "2A".
                var hdl = kvp.Key.StartsWith('*') ? handle : kvp.Key;
                var represents = kvp.Value as Dictionary<string, object>;
                // The svg path in result.json is relative to the folder that holds result.json.
                // Path.Join appends it even if it starts with a separator, and GetFullPath
                // resolves ".." segments. Example: folder C:\md and svg "svg\a.svg" give
                // C:\md\svg\a.svg.
                var blockRepr = new BlockRepresentationData() { BlockName = blockName, Code = (represents["code"] as string), Handle = hdl, Tags = tags, Params = (represents["params"] as IEnumerable<object>)?.Select(p => p?.ToString()).ToList(), Svg = Path.GetFullPath(Path.Join(folderPath, (represents["svg"] as string))) };
                blocks[hdl] = blockRepr;
            }
        }

        /// <summary>
        /// Builds the sorted list of representations for one drawing from its result.json, or
        /// returns an empty list when that file does not exist.
        /// </summary>
        private static List<BlockRepresentationData> GetBlockRepresentations(string dwgFilePath, string resultJsonFile)
        {
            var blocks = new Dictionary<string, BlockRepresentationData>();
            if (!File.Exists(resultJsonFile))
            {
                return blocks.Values.ToList();
            }
            var result = Deserialize(File.ReadAllText(resultJsonFile));
            // The indexer throws when the Blocks key is missing; a null Blocks value is treated as
            // having no blocks.
            var resultBlocks = result["Blocks"] != null ? result["Blocks"] as Dictionary<string,object> : new Dictionary<string,object>();
            // Header is passed below as if it were a block entry, so it must also carry handle,
            // tags and represents.
            var topologyData = result["Header"] as Dictionary<string, object>;
            var folderPath = Path.GetDirectoryName(resultJsonFile);
            foreach (var blockKvp in resultBlocks)
            {
                GetBlockRepresentationsFromBlock(folderPath, blockKvp.Key, blockKvp.Value as Dictionary<string, object>, blocks);
            }
            // Processed last and named after the drawing's file name, so the drawing-level
            // representations replace any block representation that has the same handle.
            GetBlockRepresentationsFromBlock(folderPath, Path.GetFileName(dwgFilePath) ?? "", topologyData, blocks);
            // OrderBy uses the default string comparer, so handles sort as text rather than as
            // numbers: "10", "1A", "2".
            return blocks.Values.OrderBy(repr => repr.Handle).ToList();
        }

        /// <summary>
        /// Reads messages until the socket is closed and passes each Status message to updater.
        /// When updater returns true, the client starts a normal close, and the loop ends once
        /// CloseStatus is set.
        /// </summary>
        private static async Task StartReceivingAsync(ClientWebSocket client, Func<string, WorkItemStatus, string, bool> updater)
        {
            while (!client.CloseStatus.HasValue)
            {
                string received_msg = null;
                {
                    // A message longer than 8 KB arrives in several ReceiveAsync results; the
                    // inner loop appends each text fragment until EndOfMessage.
                    byte[] buffer = new byte[8192];
                    var result = await client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    // A close frame from the server sets CloseStatus, so continue goes straight to
                    // the loop condition, which ends the loop.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        continue;
                    }

                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        received_msg += Encoding.UTF8.GetString(buffer, 0, result.Count);
                    }

                    while (!result.EndOfMessage)
                    {
                        result = await client.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            received_msg += Encoding.UTF8.GetString(buffer, 0, result.Count);
                        }
                    }

                    Logger.Instance.Log(received_msg);

                    var pattern =
                        @$"{{""conversationId"":""(?<conversationId>.+)"",""action"":""OutputFileReady"",""data"":{{""url"":""(?<PartialResultsOutputFile>.+)"",""id"":""(?<jobId>.+)"",""name"":""(?<PartialResultsName>.+)""}}.*}}";
                    var msg_regex = new Regex(pattern, RegexOptions.IgnoreCase);
                    var match = msg_regex.Match(received_msg);
                    if (match.Success)
                    {
                        var conversationId = match.Groups["conversationId"].Value;
                        var PartialResultsOutputFile = match.Groups["PartialResultsOutputFile"].Value;
                        var PartialResultsName = match.Groups["PartialResultsName"].Value;
                    }

                    // Matches only messages with this exact key order and no spaces, for example
                    // {"conversationId":"c1","action":"Status","data":{"status":"success","reportUrl":"r.txt",...}}.
                    // statusResult is the word after status, and another quoted key must follow
                    // it.
                    var statusPattern =
                        @"{""conversationId"":""(?<conversationId>.+)"",""action"":""Status"",""data"":{""status"":""(?<statusResult>\w+)"","".*}";
                    var statusMatch = Regex.Match(received_msg, statusPattern, RegexOptions.IgnoreCase);
                    if (statusMatch.Success)
                    {
                        var conversationId = statusMatch.Groups["conversationId"].Value;
                        var statusResult = statusMatch.Groups["statusResult"].Value;

                        var reportFile = "";
                        if (statusResult == "success" || statusResult == "failedInstructions")
                        {
                            // The lazy match takes the reportUrl value up to the first "," after
                            // it, so another field must follow reportUrl; without a match, Value
                            // is an empty string.
                            var reportUrlPattern = @".*,""reportUrl"":""(?<reportUrl>.+?)"",.*";
                            reportFile = Regex.Match(received_msg, reportUrlPattern, RegexOptions.IgnoreCase).Groups["reportUrl"].Value;
                        }

                        // A status string not handled below, such as an unknown word, stays
                        // eFailedInstructions, which the updaters count as final.
                        var status = WorkItemStatus.eFailedInstructions;
                        if (statusResult == "pending")
                        {
                            status = WorkItemStatus.ePending;
                        }
                        else if (statusResult == "success")
                        {
                            status = WorkItemStatus.eSuccess;
                        }
                        else if (statusResult == "failedInstructions" || statusResult == "cancelled")
                        {
                            status = WorkItemStatus.eFailedInstructions;

                            if (statusResult == "failedInstructions")
                            {
                                // The report URL is read as a local file path; if it cannot be
                                // read, nothing is printed and the status is still passed to the
                                // updater.
                                try
                                {
                                    // Print the failure reason;
                                    var reportContent = File.ReadAllText(Path.GetFullPath(reportFile));
                                    Console.WriteLine("failed workitem: " + reportContent);
                                }
                                catch (Exception)
                                {
                                    // ignored
                                }
                            }
                        }

                        // The close handshake started here sets CloseStatus when it finishes,
                        // which stops the outer loop.
                        if (updater.Invoke(conversationId, status, reportFile))
                        {
                            await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "completed",
                                CancellationToken.None);
                        }
                    }
                }
                received_msg = null;
            }
        }
    }
}
