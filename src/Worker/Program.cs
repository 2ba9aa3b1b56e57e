/*
 * Asks for a positive maximum song length, reads sheet entries and the JSON cache, gets a plan
 * from DataManager and runs it only after the user presses Y. Each planned entry is first brought
 * into the original folder, either by copying a local file's audio through ffmpeg or by
 * downloading a YouTube audio stream. It is then processed into volume-normalized Ogg slices in
 * the trimmed folder. Downloads and processing overlap under separate concurrency caps, and a
 * finished download feeds the process queue. Finally, trimmed files that no surviving entry
 * references are purged, and the entries list, with its updated SegmentCount values, is written
 * back as the new cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Linq;
using System.Text.RegularExpressions;
using ExcelDataReader;
using Newtonsoft.Json;
using CliWrap;
using CliWrap.Buffered;
using YoutubeExplode;
using YoutubeExplode.Videos;
using YoutubeExplode.Videos.Streams;

namespace Worker
{
	public static class Program
	{
		private static NLog.Logger Logger;

		/// <summary>
		/// When the working directory ends in "publish", one extra "../" is prepended. The original
		/// and trimmed folders and cache.json all sit under this root.
		/// </summary>
		private static readonly string BasePath = (Directory.GetCurrentDirectory().EndsWith("publish") ? "../" : "") + "../../../../../Crawled";
		private static readonly string CachePath = Path.Combine(BasePath, "cache.json");
		private static readonly string ExcelPath = "Data/sheet.xlsx";
		private static readonly string FFmpegPath = "ffmpeg.exe";
		private static readonly string FFprobePath = "ffprobe.exe";
		/// <summary>
		/// Length of every trimmed segment. Only the last segment of a range can be shorter.
		/// </summary>
		private static readonly TimeSpan SlicePeriod = TimeSpan.FromSeconds(2.28);
		/// <summary>
		/// Caps on how many download and process tasks may run at once.
		/// </summary>
		private const int MaxDownloadDoP = 2;
		private const int MaxProcessDoP = 6;

		private static async Task Main(string[] args)
		{
			Logger = NLog.LogManager.GetCurrentClassLogger();

			TimeSpan maxSliceTime;
			// Re-prompts until the input parses as a number greater than zero.
			while (true)
			{
				Logger.Info("What should be the maximum length of each song, in seconds? (Example: 30, 31.4)\n곡의 최대 길이는 몇 초인가요? (예: 30, 31.4)\n오프닝과 엔딩곡을 제외한 나머지 곡은 해당 길이로 잘라집니다.\n오프닝과 엔딩곡의 경우 시트에 적힌 시작과 끝 시간대로 (없다면 시작부터 3분간으로) 잘라집니다.");
				string input = Console.ReadLine();
				if(double.TryParse(input, out double value) && value > 0)
				{
					Logger.Info($"Each song's maximum length is {value} seconds.");
					maxSliceTime = TimeSpan.FromSeconds(value);
					break;
				}

				Logger.Error($"Could not parse ${input} into a number or the result is 0 or less.\n입력을 숫자로 변환하지 못했거나 변환 결과가 0초 이하입니다.");
			}
			
			var dataManager = new DataManager(maxSliceTime);
			var entries = dataManager.RetrieveSheetData(ExcelPath);

			// Stays an empty list when the cache file is absent or cannot be deserialized, so
			// every entry is planned without cache matches.
			List<CacheEntry> cachedEntries = new List<CacheEntry>();
			try
			{
				if (File.Exists(CachePath))
				{
					cachedEntries = JsonConvert.DeserializeObject<List<CacheEntry>>(File.ReadAllText(CachePath));
				}
			}
			catch(Exception ex)
			{
				Logger.Warn($"Failed to load cache data from {Path.GetFullPath(CachePath)}. Is cache file damaged? {ex}");
			}

			var plan = dataManager.GetPlan(cachedEntries, entries);

			Logger.Info("DO YOU WANT TO PROCEED THIS PLAN? Y/N");
			// Any key other than Y cancels before anything is deleted or downloaded.
			if(Console.ReadKey(true).Key == ConsoleKey.Y)
			{
				Logger.Info("Operation has started");
			}
			else
			{
				Logger.Info("Operation has canceled");
				return;
			}

			// A changed link must be fetched again: drop the audio of the old link, which is kept under the same hash.
			foreach (var entry in plan.Where(t => cachedEntries.Any(c => c.Identifier == t.Identifier && c.MusicLinkOrFilePath != t.MusicLinkOrFilePath)))
			{
				File.Delete(Path.Combine(BasePath, "original", entry.HashString + ".webm"));
				File.Delete(Path.Combine(BasePath, "original", entry.HashString + Path.GetExtension(entry.MusicLinkOrFilePath)));
			}

			// Maps each running task back to its entry so HandleFinishedTask can route or drop
			// that entry.
			Dictionary<Task, CacheEntry> taskToEntry = new Dictionary<Task, CacheEntry>();
			List<Task> downloadTasks = new List<Task>();
			List<Task> processTasks = new List<Task>();
			// The split only checks for a .webm file. A local source copied under its own
			// extension therefore lands in the download queue again, where DownloadAsync skips the
			// copy if the target exists.
			var downloadQueue = new Queue<CacheEntry>(plan.Where(t => NeedDownload(t)));
			var processQueue = new Queue<CacheEntry>(plan.Where(t => !NeedDownload(t)));

			// A download that returned true queues its entry for processing. A false result or a
			// thrown exception removes the entry from entries, so it is not cached and its trimmed
			// files are purged later. A process task is simply dropped from its list.
			void HandleFinishedTask(Task finishedTask)
			{
				if (downloadTasks.Contains(finishedTask))
				{
					bool success = false;
					try
					{
						success = ((Task<bool>)finishedTask).Result;
					}
					catch(Exception ex)
					{
						CacheEntry entry = taskToEntry[finishedTask];
						Logger.Warn(ex, entry.Identifier + " has failed. Removing item.");
					}

					downloadTasks.Remove(finishedTask);
					if (success)
					{
						processQueue.Enqueue(taskToEntry[finishedTask]);
					}
					else
					{
						entries.Remove(taskToEntry[finishedTask]);
					}
				}
				else if (processTasks.Contains(finishedTask))
				{
					processTasks.Remove(finishedTask);
				}
				else
				{
					throw new Exception("Fatal error: unable to find finished task in task lists");
				}
				taskToEntry.Remove(finishedTask);
			}

			// Each pass starts at most one task, preferring downloads, and awaits only when
			// neither queue can start one. In that case at least one task is running: a non-empty
			// queue that cannot start means its task list is full, and empty queues mean the loop
			// condition was met by running tasks.
			while (downloadQueue.Any() || processQueue.Any() || downloadTasks.Any() || processTasks.Any())
			{
				if (downloadQueue.Any() && downloadTasks.Count < MaxDownloadDoP)
				{
					var newEntry = downloadQueue.Dequeue();
					var outTask = DownloadAsync(newEntry);
					downloadTasks.Add(outTask);
					taskToEntry.Add(outTask, newEntry);

					// A task that already completed is handled at once instead of waiting for
					// WhenAny.
					if (outTask.Status == TaskStatus.RanToCompletion)
					{
						HandleFinishedTask(outTask);
					}
				}
				else if (processQueue.Any() && processTasks.Count < MaxProcessDoP)
				{
					var newEntry = processQueue.Dequeue();
					var outTask = ProcessAsync(newEntry);
					processTasks.Add(outTask);
					taskToEntry.Add(outTask, newEntry);

					if (outTask.Status == TaskStatus.RanToCompletion)
					{
						HandleFinishedTask(outTask);
					}
				}
				else
				{
					HandleFinishedTask(await Task.WhenAny(downloadTasks.Concat(processTasks)));
				}
			}

			// Runs after every task has finished, so entries no longer holds failed downloads.
			PurgeUnreferencedFile(entries);

			string serializedString = JsonConvert.SerializeObject(entries, Formatting.Indented);
			File.WriteAllText(CachePath, serializedString);
		}

		private static bool NeedDownload(CacheEntry entry)
		{
			// Only the .webm name counts; a local copy with another extension is not seen here.
			return !File.Exists(Path.Combine(BasePath, "original", entry.HashString + ".webm"));
		}

		/// <summary>
		/// Returns false for an empty link or one that is neither an existing file nor a
		/// YouTube-like link. It returns true when the target already exists or was produced. A
		/// YouTube failure on the last attempt is thrown, and HandleFinishedTask treats that throw
		/// like false.
		/// </summary>
		async private static Task<bool> DownloadAsync(CacheEntry entry)
		{
			if (string.IsNullOrEmpty(entry.MusicLinkOrFilePath))
			{
				Logger.Warn("Link " + entry.MusicLinkOrFilePath + " is empty");
				return false;
			}

			if (File.Exists(entry.MusicLinkOrFilePath))
			{
				string ext = Path.GetExtension(entry.MusicLinkOrFilePath);
				string targetPath = Path.GetFullPath(Path.Combine(BasePath, "original", entry.HashString + ext));

				string targetDirectoryName = Path.GetDirectoryName(targetPath);
				if (!Directory.Exists(targetDirectoryName))
				{
					Directory.CreateDirectory(targetDirectoryName);
				}

				if (File.Exists(targetPath))
				{
					Logger.Trace("Skip copy " + entry.Identifier);
				}
				else
				{
					// Maps all input streams, then removes the video streams, and copies the rest
					// without re-encoding.
					await Cli.Wrap(FFmpegPath)
					.WithArguments(new[] { "-i", entry.MusicLinkOrFilePath, "-map", "0", "-map", "-0:v", "-c", "copy", targetPath })
					.ExecuteAsync();

					Logger.Info("Copied " + entry.Identifier);
				}
				
				return true;
			}

			// Plain substring test; anything containing "youtube" or "youtu.be" is passed to
			// YoutubeClient.
			if (!entry.MusicLinkOrFilePath.Contains("youtu.be") && !entry.MusicLinkOrFilePath.Contains("youtube"))
			{
				Logger.Warn("Link " + entry.MusicLinkOrFilePath + " is not a valid file or a Youtube link.");
				return false;
			}

			var webmPath = Path.GetFullPath(Path.Combine(BasePath, "original", entry.HashString + ".webm"));
			var directoryName = Path.GetDirectoryName(webmPath);
			if (!Directory.Exists(directoryName))
			{
				Directory.CreateDirectory(directoryName);
			}

			if (File.Exists(webmPath))
			{
				Logger.Trace("Skip download " + entry.Identifier);
			}
			else
			{
				Logger.Info("Downloading " + entry.Identifier);

				var youtube = new YoutubeClient();

				Video videoMetadata = await youtube.Videos.GetAsync(entry.MusicLinkOrFilePath);
				var streamManifest = await youtube.Videos.Streams.GetManifestAsync(entry.MusicLinkOrFilePath);

				// Up to 10 attempts against the same manifest; the 10th failure is rethrown.
				for (int retryCount = 0; retryCount < 10; retryCount++)
				{
					try
					{
						// Picks the lowest-bitrate Opus or Vorbis audio-only stream above 55 kbps.
						// First throws when none qualifies, which counts as a failed attempt.
						var audioStreamInfo = streamManifest.GetAudioOnlyStreams().Where(s => s.AudioCodec.Contains("opus") || s.AudioCodec.Contains("vorbis")).Where(s => s.Bitrate.KiloBitsPerSecond > 55).OrderBy(s => s.Bitrate.KiloBitsPerSecond).First();
						await youtube.Videos.Streams.DownloadAsync(audioStreamInfo, webmPath);
					}
					catch(Exception ex)
					{
						Logger.Error(ex);
						if (retryCount == 9)
						{
							throw;
						}
						continue;
					}
					break;
				}

				Logger.Info("Downloaded " + videoMetadata.Title + " (" + entry.Identifier + ") to " + webmPath);
			}

			return true;
		}

		/// <summary>
		/// Probes the source duration, clamps the start and end times to it, and measures the peak
		/// level with volumedetect. It then cuts SlicePeriod-long Vorbis slices, applying a gain of
		/// -maxdB so the peak lands near 0 dB. If probing or measuring fails, maxdB stays 0 and the
		/// slices are written without gain.
		/// </summary>
		async private static Task ProcessAsync(CacheEntry entry)
		{
			string trimmedFilePathFormatter(object postfix)
			{
				return Path.GetFullPath(Path.Combine(BasePath, "trimmed", $"{entry.HashString}-{postfix}.ogg"));
			}

			// Uses the local file's extension when the link names an existing file, otherwise
			// .webm, matching the names DownloadAsync writes.
			string musicFilePath = Path.GetFullPath(Path.Combine(BasePath, "original", entry.HashString + (File.Exists(entry.MusicLinkOrFilePath) ? Path.GetExtension(entry.MusicLinkOrFilePath) : ".webm")));

			// The formatter is called with an empty postfix only to obtain the trimmed directory.
			string directoryName = Path.GetDirectoryName(trimmedFilePathFormatter(string.Empty));
			if (!Directory.Exists(directoryName))
			{
				Directory.CreateDirectory(directoryName);
			}

			double maxdB = 0;
			var adjustedStartTime = entry.StartTime;
			var adjustedEndTime = entry.EndTime;

			try
			{
				var musicLength = TimeSpan.FromSeconds(double.Parse((await Cli.Wrap(FFprobePath).WithArguments(new[] { "-i", musicFilePath, "-show_entries", "format=duration", "-v", "quiet", "-of", "csv=p=0" }).ExecuteBufferedAsync()).StandardOutput));

				if(entry.StartTime > musicLength)
				{
					Logger.Error($"{entry.Identifier}: Start time is set to {entry.StartTime}, beyond the music's length ({musicLength}).");
					adjustedStartTime = musicLength;
				}

				if(entry.EndTime > musicLength)
				{
					Logger.Warn($"{entry.Identifier}: File {musicFilePath} is shorter ({musicLength}) than expected end time: {entry.EndTime}).");
					adjustedEndTime = musicLength;
				}

				var result = await Cli.Wrap(FFmpegPath)
					.WithArguments(new[] { "-i", musicFilePath, "-ss", entry.StartTime.ToString(), "-t", (adjustedEndTime - adjustedStartTime).ToString(), "-af", "volumedetect", "-f", "null", "NUL" })
					.ExecuteBufferedAsync();

				if (result.StandardError.Contains("max_volume:"))
				{
					// Takes the text between "max_volume:" and "dB" in stderr. For example,
					// "max_volume: -5.2 dB" gives -5.2, and the slices are later written with
					// volume=5.2dB.
					maxdB = double.Parse(result.StandardError.Split("max_volume:")[1].Split("dB")[0]);
				}
			}
			catch(Exception ex)
			{
				Logger.Error($"{entry.Identifier}: {ex}");
			}

			Logger.Trace($"dB level of {entry.Identifier} adjusted as {-maxdB}dB");

			// Example: start 0 s and end 10 s give starts at 0, 2.28, 4.56, 6.84 and 9.12 s; the
			// next start, 11.4 s, stops the loop. That makes 5 segments, the last 0.88 s long.
			// Equal start and end still give one zero-length segment.
			for (int i = 0; adjustedStartTime + SlicePeriod * i <= adjustedEndTime; i++)
			{
				// Counted even when ffmpeg fails for this segment. PurgeUnreferencedFile relies on
				// this count as the segment bound.
				entry.SegmentCount++;
				var segmentTime = adjustedEndTime - adjustedStartTime - SlicePeriod * i;
				if (segmentTime > SlicePeriod)
				{
					segmentTime = SlicePeriod;
				}

				try
				{
					// -y overwrites an older slice with the same index, so a rerun replaces the
					// files in place.
					await Cli.Wrap(FFmpegPath)
						.WithArguments(new[] { "-i", musicFilePath, "-ss", (adjustedStartTime + (SlicePeriod * i)).ToString(), "-t", segmentTime.ToString(), "-af", $"volume={-maxdB}dB", "-c:a", "libvorbis", "-q", "0.1", "-y", trimmedFilePathFormatter(i) })
						.ExecuteAsync();
				}
				catch(Exception ex)
				{
					Logger.Error($"{entry.Identifier}: {ex}");
				}
			}
			Logger.Info("Processing of " + entry.Identifier + " has finished");
		}

		/// <summary>
		/// Deletes from the trimmed folder every file that does not match the name pattern, has no
		/// entry with its hash, or has an index at or beyond that entry's nonzero SegmentCount.
		/// </summary>
		private static void PurgeUnreferencedFile(List<CacheEntry> entries)
		{
			// IgnorePatternWhitespace drops the spaces, so the pattern matches names like
			// HASH-3.ogg. The hash comparison below is still case-sensitive.
			var trimmedFileNameRegex = new Regex(@"^ ([0-9A-Z]+) - ([0-9]+) \.ogg $", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
			foreach (var file in Directory.EnumerateFiles(Path.Combine(BasePath, "trimmed")))
			{
				var fileName = Path.GetFileName(file);
				var regexMatch = trimmedFileNameRegex.Match(fileName);
				if (regexMatch.Success)
				{
					string hash = regexMatch.Groups[1].Value;
					int index = int.Parse(regexMatch.Groups[2].Value);

					// SingleOrDefault throws if two entries share the same hash.
					var foundItem = entries.SingleOrDefault(e => e.HashString == hash);
					if(foundItem == null)
					{
						Logger.Info("Purging " + fileName + "; there are no entry w/ hash " + hash);
						File.Delete(file);
						continue;
					}

					// A SegmentCount of 0 disables the index check, so all of that entry's slices
					// are kept.
					if(foundItem.SegmentCount != 0 && foundItem.SegmentCount <= index)
					{
						Logger.Info($"Purging {fileName}; index {index} is out of bound ({foundItem.SegmentCount})");
						File.Delete(file);
					}
				}
				else
				{
					Logger.Warn("Failed to match " + fileName + " to regex. Purging file");
					File.Delete(file);
				}
			}
		}
	}

}
