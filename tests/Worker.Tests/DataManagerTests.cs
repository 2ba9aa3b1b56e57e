using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace Worker.Tests
{
    public class DataManagerTests
    {
        /// <summary>
        /// Every test reads the same sheet with a 30-second limit.
        /// </summary>
        private static List<CacheEntry> ReadSheet()
        {
            return new DataManager(TimeSpan.FromSeconds(30)).RetrieveSheetData("sheet.xlsx");
        }

        [Fact]
        public void RetrieveSheetDataReadsRowsByTheSheetRules()
        {
            var entries = ReadSheet();

            // Left out: the skipped row, the row whose skip cell is "maybe", the second "Song One" row, and the row after the blank answer.
            Assert.Equal(new[] { "Song One", "Start Only", "Opening", "Too Long" }, entries.Select(e => e.OriginalAnswer));

            var plain = entries[0];
            Assert.Equal(new[] { "altone", "other", "songone" }, plain.AnswerList);
            Assert.Equal(("ㅅㅇ", "Title One", "Pop", "songs/one.ogg", "hint one", "hint two", null),
                (plain.ChoseongHint, plain.SongTitle, plain.Category, plain.MusicLinkOrFilePath, plain.Hint, plain.Hint2, plain.OpeningOrEnding));

            // Explicit times are kept (1 to 8 s), a start alone ends 30 s later, an opening with
            // no times takes 0 to 180 s, and a longer span is cut to 30 s.
            var slices = entries.Select(e => (e.StartTime.TotalSeconds, e.EndTime.TotalSeconds));
            Assert.Equal(new[] { (1.0, 8.0), (2.0, 32.0), (0.0, 180.0), (0.0, 30.0) }, slices);
            Assert.Equal("여", entries[2].OpeningOrEnding);
        }

        [Fact]
        public void GetPlanReturnsInsertedAndChangedEntries()
        {
            // The JSON round trip makes a separate copy, so the edits below do not reach entries.
            var cached = JsonConvert.DeserializeObject<List<CacheEntry>>(JsonConvert.SerializeObject(ReadSheet()));
            var entries = ReadSheet();
            cached.RemoveAt(0); // "Song One" is new.
            cached[0].SegmentCount = 5; // "Start Only" differs in SegmentCount alone.
            cached[1].EndTime = TimeSpan.FromMinutes(2); // "Opening" has changed.
            cached.Add(new CacheEntry { OriginalAnswer = "Gone", SongTitle = "Gone Title" }); // only in the cache

            var plan = new DataManager(TimeSpan.FromSeconds(30)).GetPlan(cached, entries);

            // Sheet order is kept; the cache-only entry and the one differing only in SegmentCount
            // are left out.
            Assert.Equal(new[] { "Song One", "Opening" }, plan.Select(e => e.OriginalAnswer));
            // The cached SegmentCount is carried over to the unchanged sheet entry.
            Assert.Equal(5, entries[1].SegmentCount);
        }
    }
}
