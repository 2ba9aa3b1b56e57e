/*
 * Drives the built Worker end to end. The constructor builds a temporary root with a nested work
 * folder, copies the sheet in and makes two test songs with ffmpeg, and Dispose deletes the whole
 * root. Execute runs any program from the work folder, and RunWorker feeds typed answers to the
 * Worker through script. AssertCrawled checks cache.json and the trimmed/ files against each other
 * and against the expected counts. The single test runs the Worker three times in a row, and each
 * run depends on the cache and files the previous run left behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace Worker.Tests
{
    /// <summary>
    /// Runs the built Worker at a pseudo-terminal, as a user does, five folders below a temporary root
    /// so that Program.BasePath (../../../../../Crawled) lands in that root.
    /// </summary>
    public sealed class EndToEndTests : IDisposable
    {
        /// <summary>
        /// Assert.Equal compares the whole dictionary, so any entry added to or missing from
        /// cache.json fails the test, not just a wrong count.
        /// </summary>
        private static readonly Dictionary<string, int> ExpectedSegmentCounts = new Dictionary<string, int>
        {
            ["Song One"] = 4, // 0:01~0:08
            ["Start Only"] = 4, // 0:02 to the end of the 10-second song
            ["Opening"] = 3, // no slice: cut at the end of the 5-second song
            ["Too Long"] = 3, // cut to 30 seconds, then at the end of the 5-second song
        };

        private static readonly string Stubs = FindStubs(AppContext.BaseDirectory);

        private static string FindStubs(string directory)
        {
            string stubs = Path.Combine(directory, "stubs");
            // TrimEnd('/') matters because GetDirectoryName of a path ending in '/' returns that
            // same folder, and the walk up would never climb.
            return Directory.Exists(stubs) ? stubs : FindStubs(Path.GetDirectoryName(directory.TrimEnd('/')));
        }

        private readonly string _root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _workDirectory;
        private string Crawled => Path.Combine(_root, "Crawled");

        public EndToEndTests()
        {
            _workDirectory = Path.Combine(_root, "1", "2", "3", "4", "5");
            Directory.CreateDirectory(Path.Combine(_workDirectory, "Data"));
            Directory.CreateDirectory(Path.Combine(_workDirectory, "songs"));
            File.Copy("sheet.xlsx", Path.Combine(_workDirectory, "Data", "sheet.xlsx"));
            // A 10-second tone turned down by 20 dB, so the later peak check near 0 dB passes only
            // if the Worker raised its level.
            Execute(null, "ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=440:duration=10", "-af", "volume=-20dB", "songs/one.ogg");
            // A 5-second tone; these lengths set where slices are cut short in
            // ExpectedSegmentCounts.
            Execute(null, "ffmpeg", "-v", "error", "-f", "lavfi", "-i", "sine=frequency=660:duration=5", "-af", "volume=-6dB", "songs/two.mp3");
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Runs a program in the work folder with stubs/ first on PATH; input, if any, is written to it and left open until it ends.
        /// </summary>
        private string Execute(string input, string fileName, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = _workDirectory,
                RedirectStandardInput = input != null,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The colon separator is the Unix PATH form; stubs come first so they shadow programs
            // of the same name.
            startInfo.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");

            using (var process = Process.Start(startInfo))
            {
                if (input != null)
                {
                    process.StandardInput.Write(input);
                    process.StandardInput.Flush();
                }
                // Stderr is read asynchronously while stdout is read synchronously, so a full
                // stderr pipe cannot block the child while we wait on stdout.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output + error.Result);
                return output + error.Result;
            }
        }

        private string RunWorker(string answers)
        {
            string worker = typeof(DataManager).Assembly.Location;
            // script -q -e -c runs the command under a pseudo-terminal and passes its exit code
            // through; the typescript goes to /dev/null.
            return Execute(answers, "script", "-qec", $"dotnet '{worker}'", "/dev/null");
        }

        private List<CacheEntry> AssertCrawled()
        {
            var cached = JsonConvert.DeserializeObject<List<CacheEntry>>(File.ReadAllText(Path.Combine(Crawled, "cache.json")));
            Assert.Equal(ExpectedSegmentCounts, cached.ToDictionary(e => e.OriginalAnswer, e => e.SegmentCount));

            // An entry with SegmentCount 4 owns Hash-0.ogg to Hash-3.ogg. Comparing the sorted
            // lists catches extra files as well as missing ones, so leftover files fail here.
            var slices = cached.SelectMany(e => Enumerable.Range(0, e.SegmentCount).Select(i => $"{e.HashString}-{i}.ogg"));
            Assert.Equal(slices.OrderBy(f => f), Directory.GetFiles(Path.Combine(Crawled, "trimmed")).Select(Path.GetFileName).OrderBy(f => f));
            return cached;
        }

        [Fact]
        public void WorkerSlicesTheSongsAndPurgesWhatNoEntryOwns()
        {
            // The invalid first answer must be reported, and the run must still exit 0, or Execute
            // fails.
            Assert.Contains("Could not parse $abc", RunWorker("abc\n30\ny"));

            var cached = AssertCrawled();
            foreach (var entry in cached)
            {
                Assert.True(File.Exists(Path.Combine(Crawled, "original", entry.HashString + Path.GetExtension(entry.MusicLinkOrFilePath))));
                // volumedetect prints max_volume on stderr, which Execute returns together with
                // stdout.
                string volume = Execute(null, "ffmpeg", "-i", Path.Combine(Crawled, "trimmed", entry.HashString + "-0.ogg"), "-af", "volumedetect", "-f", "null", "-");
                double peak = double.Parse(volume.Split("max_volume:")[1].Split("dB")[0]);
                Assert.InRange(peak, -1, 0.5);
            }

            string trimmed = Path.Combine(Crawled, "trimmed");
            // Three files no entry owns: an unknown hash, a segment index one past the entry's
            // count, and a non-audio file. AssertCrawled below requires all three to be gone.
            File.WriteAllText(Path.Combine(trimmed, "0123456789ABCDEF0123456789ABCDEF-0.ogg"), "");
            File.WriteAllText(Path.Combine(trimmed, cached[0].HashString + "-" + cached[0].SegmentCount + ".ogg"), "");
            File.WriteAllText(Path.Combine(trimmed, "notes.txt"), "");

            // Nothing in the sheet changed, so no slicing happens, yet the stray files must still
            // be purged.
            Assert.Contains("There is nothing to do.", RunWorker("30\ny"));
            AssertCrawled();

            // The sheet's link of "Song One" was corrected: the cache still holds the old link, and original/ its 3-second audio.
            cached[0].MusicLinkOrFilePath = "songs/old.ogg";
            File.WriteAllText(Path.Combine(Crawled, "cache.json"), JsonConvert.SerializeObject(cached));
            Execute(null, "ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", "sine=duration=3", Path.Combine(Crawled, "original", cached[0].HashString + ".ogg"));
            // The link mismatch must make the Worker copy the sheet's file again, so the segment
            // counts match the 10-second song, not the 3-second one.
            Assert.Contains("Copied Song One", RunWorker("30\ny"));
            AssertCrawled();
        }
    }
}
