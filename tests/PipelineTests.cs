/*
 * Runs the index pipeline end to end under xUnit, which makes a new instance, and so a new temp
 * folder, for each test and calls Dispose after it. Each test writes small drawing files and runs
 * IndexPipeline through Run. Run uses the test output folder both for settings.json and as the
 * engine folder. The test then checks the metadata files, the captured console lines or the cache
 * folders. Cache folders persist between runs within one test.
 */
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text;
using AcBlockIndexPipeline;
using CommandLine;
using Xunit;

namespace AcBlockIndexPipeline.Tests
{
    /// <summary>
    /// Runs IndexPipeline as Main joins it, against the launcher replacement and the engine
    /// stand-in built beside the tests, on drawings made in a temp folder.
    /// </summary>
    public class PipelineTests : IDisposable
    {
        private readonly string root = Directory.CreateTempSubdirectory("AcBlockIndexPipelineTests").FullName;

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// The whole content is the signature, a space and the name as given, for example AC1032
        /// lib/b.dwg. J6 passes hello as the signature to get a drawing whose export fails.
        /// </summary>
        private string Drawing(string name, string signature = "AC1032")
        {
            var path = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, signature + " " + name);
            return path;
        }

        /// <summary>
        /// For example, lib/b.dwg maps to root/lib/.blocksMetadata/v1/b.dwg/file. Path.Combine
        /// drops an empty last part, so Meta(x, "") is the folder itself with no trailing
        /// separator, which matches what GetDirectories returns.
        /// </summary>
        private static string Meta(string drawing, string file)
        {
            return Path.Combine(Path.GetDirectoryName(drawing), ".blocksMetadata", "v1", Path.GetFileName(drawing), file);
        }

        private string Run(string[] libraries, Action<IndexPipelineConfiguration> settings, params string[] args)
        {
            var list = Path.Combine(root, "list.txt");
            File.WriteAllLines(list, libraries);
            // The cast throws when the arguments fail to parse, which fails the test.
            var opts = ((Parsed<Options>)Parser.Default.ParseArguments<Options>(
                new[] { "-l", list, "-e", AppContext.BaseDirectory, "--index-version", "v1" }.Concat(args))).Value;
            var config = IndexPipelineConfiguration.Load(Path.Combine(AppContext.BaseDirectory, "settings.json"));
            settings?.Invoke(config);
            // The console is restored in finally, so a run that throws still leaves it intact for
            // later tests.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                new IndexPipeline(opts, config).Run();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static IEnumerable<string> Exported(string output)
        {
            // Substring skips the 19 characters of the prefix. The result is trimmed of any
            // carriage return and sorted, so the tests compare exported drawings regardless of
            // completion order.
            return output.Split('\n').Where(l => l.StartsWith("ExportBlocks Done: ")).Select(l => l.Substring(19).TrimEnd()).Order();
        }

        [Fact]
        public void J1_PerDrawingIndexesListedDrawingsAndTopLevelDrawingsOfFolders()
        {
            var a = Drawing("a.dwg");
            var b = Drawing("lib/b.dwg");
            var c = Drawing("lib/c.dwt");
            Drawing("lib/d.dwf");
            Drawing("lib/e.txt");
            Drawing("lib/sub/f.dwg");
            var missing = Path.Combine(root, "missing.dwg");

            // Of lib's files only b.dwg and c.dwt at its top level should get metadata. d.dwf,
            // e.txt and the nested f.dwg get none, and the missing path is only reported.
            var output = Run(new[] { a, missing, Path.Combine(root, "lib") }, null, "-v");

            Assert.Contains(missing + " does not exist, skipped.", output);
            foreach (var drawing in new[] { a, b, c })
            {
                Assert.True(File.Exists(Meta(drawing, "result.json")));
                Assert.True(File.Exists(Meta(drawing, Path.GetFileName(drawing) + ".svg")));
                // The drawing and its one block both use the "*" key: each keeps its representation.
                Assert.Equal(2, new CborReader(File.ReadAllBytes(Meta(drawing, "encode.cbor"))).ReadStartArray());
            }
            Assert.Equal(new[] { Meta(b, ""), Meta(c, "") },
                Directory.GetDirectories(Path.Combine(root, "lib", ".blocksMetadata", "v1")).Order());
            Assert.False(Directory.Exists(Path.Combine(root, "lib", "sub", ".blocksMetadata")));
        }

        [Fact]
        public void J2_BatchIncrementalExportsAllAndEncodesInBatchesByRepresentationCount()
        {
            var drawings = new[] { Drawing("a.dwg"), Drawing("b.dwg"), Drawing("c.dwg") };

            // Three drawings with a batch size of 4: the single Output line must list two
            // comma-separated entries and the Remain line one, and all three exports must carry
            // useCRX true.
            var output = Run(drawings, config =>
            {
                config.Mode = IndexMode.BatchIncremental;
                config.EncodeBatchSize = 4;
                config.CRXExporter = true;
            }, "-v");

            var lines = output.Split('\n');
            Assert.Equal(2, lines.Single(l => l.StartsWith("Output: ")).Split(',').Length);
            Assert.Single(lines.Single(l => l.StartsWith("Remain: ")).Split(','));
            Assert.Equal(3, lines.Count(l => l.Contains("\"activity\":\"export\"") && l.Contains("\"useCRX\":true")));
            Assert.All(drawings, d => Assert.True(File.Exists(Meta(d, "result.json")) && File.Exists(Meta(d, "encode.cbor"))));
        }

        [Fact]
        public void J3_RerunIndexesOnlyChangedDrawingsAndSkipCheckIndexesAll()
        {
            var drawings = new[] { Drawing("a.dwg"), Drawing("b.dwg") };
            // The first run fills the caches, so the second has nothing to do. After b's content
            // changes, only b may be exported again, until --skip-check forces both.
            Run(drawings, null);

            Assert.Contains("No files to (re)index.", Run(drawings, null, "-v"));
            File.AppendAllText(drawings[1], " changed");
            Assert.Equal(new[] { drawings[1] }, Exported(Run(drawings, null)));
            Assert.Equal(drawings, Exported(Run(drawings, null, "--skip-check")));
        }

        [Fact]
        public void CacheIsInvalidWithoutEncodeCborOrWithUnreadableResultJson()
        {
            var drawings = new[] { Drawing("a.dwg"), Drawing("b.dwg"), Drawing("c.dwg"), Drawing("d.dwg") };
            Run(drawings, null);

            // The cache is broken three ways: by a missing encode.cbor, by result.json that is not
            // valid JSON, and by an empty Header. d stays intact and must not be exported again.
            File.Delete(Meta(drawings[0], "encode.cbor"));
            File.WriteAllText(Meta(drawings[1], "result.json"), "{");
            File.WriteAllText(Meta(drawings[2], "result.json"), "{\"Header\":{}}");

            Assert.Equal(drawings.Take(3), Exported(Run(drawings, null)));
        }

        [Fact]
        public void J4_FullRunPrunesCachesOfUnlistedDrawingsPartialRunKeepsThem()
        {
            var a = Drawing("a.dwg");
            var b = Drawing("b.dwg");
            Run(new[] { a, b }, null);

            // A partial run that lists only a must keep b's metadata. The full run after it, with
            // the same list, must log and delete b's folder and keep a's.
            Run(new[] { a }, null, "--partial");
            Assert.True(File.Exists(Meta(b, "result.json")));

            Assert.Contains("Deleting " + Meta(b, ""), Run(new[] { a }, null, "-v"));
            Assert.False(Directory.Exists(Meta(b, "")));
            Assert.True(File.Exists(Meta(a, "encode.cbor")));
        }

        [Fact]
        public void J5_LocalKeepsTheIndexUnderTheIndexRoot()
        {
            var a = Drawing("a.dwg");
            var index = Path.Combine(root, "index");

            Run(new[] { a }, null, "--local", "--index-root", index);

            // With --local the folder is the index root, then the version, then the lowercase hex
            // SHA-1 of the drawing path's UTF-8 bytes. Nothing may be written beside the drawing.
            var folder = Path.Combine(index, "v1", Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(a))));
            Assert.True(File.Exists(Path.Combine(folder, "result.json")));
            Assert.True(File.Exists(Path.Combine(folder, "encode.cbor")));
            Assert.False(Directory.Exists(Path.Combine(root, ".blocksMetadata")));
        }

        [Fact]
        public void J6_ReportsAreCollectedAndARefusedDrawingIsReported()
        {
            var a = Drawing("a.dwg");
            var bad = Drawing("bad.dwg", "hello");
            var reports = Path.Combine(root, "reports");

            // Four report files are expected. The text of bad's export report must follow "failed
            // workitem: " in the output, and a must still be encoded.
            var output = Run(new[] { a, bad }, null, "--reports", reports);

            var texts = Directory.GetFiles(reports).Select(File.ReadAllText).ToList();
            Assert.Equal(4, texts.Count);
            Assert.Contains("failed workitem: " + texts.Single(t => t.Contains("export") && t.Contains(bad)), output);
            Assert.True(File.Exists(Meta(a, "encode.cbor")));
        }

        [Fact]
        public void J7_VerboseLogsTheRunQuietLogsOnlyDoneLines()
        {
            var a = Drawing("a.dwg");

            var quiet = Run(new[] { a }, null);
            Assert.Equal(new[] { "ExportBlocks Done: " + a }, quiet.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

            // By now the drawing is cached, so --skip-check is what makes the verbose run export
            // and encode it again.
            var verbose = Run(new[] { a }, null, "-v", "--skip-check");
            foreach (var expected in new[] { "Libraries:", "Found 1 DWG Files", "FilesToIndex:", "\"activity\":\"export\"", "\"activity\":\"encode\"", "\"action\":\"Status\"" })
            {
                Assert.Contains(expected, verbose);
            }
        }

        [Fact]
        public void StartRefusesACommandLineWithoutLibraries()
        {
            // Only the required -l option is missing, so parsing fails and Main must return a
            // nonzero exit code.
            Assert.NotEqual(0, Start.Main(new[] { "-e", root, "--index-version", "v1" }));
        }
    }
}
