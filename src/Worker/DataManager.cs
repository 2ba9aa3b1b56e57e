/*
 * Turns spreadsheet rows into CacheEntry objects, then compares them with previously cached
 * entries to decide which ones need work. RetrieveSheetData reads each row and normalizes its
 * answers. It parses and clamps the time slice and drops rows that are skipped, that fail, or that
 * repeat an earlier row. Reading stops at the first blank answer. GetPlan matches cached and new
 * entries by Identifier and sorts them into insert, delete and update sets, using the field list
 * built by the static constructor. It logs that plan and returns the inserts followed by the
 * updates. Unchanged entries take their SegmentCount from the cache, which is why that field is
 * left out of the comparison.
 */
using ExcelDataReader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Worker
{
    public sealed class DataManager
    {
        private static readonly FieldInfo[] CacheEntryCompareFields;

        static DataManager()
        {
            // Built once per process: the public CacheEntry fields without DoNotCompare, so
            // SegmentCount is excluded and a differing segment count alone never makes an entry an
            // update.
            CacheEntryCompareFields = typeof(CacheEntry).GetFields()
                .Where(f => f.IsPublic && f.GetCustomAttributes<DoNotCompareAttribute>(false).Count() == 0)
                .ToArray();
        }

        private readonly NLog.Logger _logger;
        /// <summary>
        /// Upper bound on a slice's length when the row has no opening/ending value, and the
        /// default length when a row gives no end time.
        /// </summary>
        private readonly TimeSpan _maxSliceTime;

        public DataManager(TimeSpan maxSliceTime)
        {
            _logger = LogManager.GetCurrentClassLogger();
            _maxSliceTime = maxSliceTime;
        }

        private static string NormalizeAnswer(string answer)
        {
            // Trims, removes every space and lowercases, so " Foo Bar " becomes "foobar"; inner
            // tabs or other whitespace are kept.
            return answer.Trim().Replace(" ", string.Empty).ToLower();
        }

        /// <summary>
        /// Scans the spreadsheet and constructs an array of CacheEntry objects.
        /// </summary>
        /// <param name="path">The path to the spreadsheet.</param>
        /// <returns>A collection of CacheEntry objects</returns>
        public List<CacheEntry> RetrieveSheetData(string path)
        {
            List<CacheEntry> result = new List<CacheEntry>();
            // Registers the legacy code-page encodings that ExcelDataReader needs on .NET Core to
            // decode older Excel files.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream, null))
            {
                // NextResult moves to the next worksheet, so data comes from the second sheet; the
                // first Read lands on its header row and the second on the first data row, which
                // the loop reads before advancing.
                reader.NextResult();
                reader.Read();
                reader.Read();

                // One pass per row after the header; the finally block advances the reader exactly
                // once per pass, whether the row was added, skipped or threw.
                for (int i = 0; i < reader.RowCount - 1; ++i)
                {
                    string rowdesc = null;
                    try
                    {
                        string answer = reader.GetTrimmedString(0); // 노래제목
                        string answerHint = reader.GetTrimmedString(1); // 초성
                        string songTitle = reader.GetTrimmedString(2); // 정답
                        string category = reader.GetTrimmedString(3); // 종류
                        string answers = reader.GetTrimmedString(4); // 정답들
                        string originalLink = reader.GetTrimmedString(5); // 노래링크
                        string skipString = reader.GetTrimmedString(6);
                        string slice = reader.GetTrimmedString(7); // S시간~E시간
                        string hint = reader.GetTrimmedString(8) ?? ""; // 초성퀴즈
                        string hint2 = reader.GetTrimmedString(9) ?? ""; // 초성퀴즈 2 hint
                        string opOrEd = reader.GetTrimmedString(10); // 영화,애니의 경우 남, 여, 혼, 소의 대한 정답

                        rowdesc = "(" + answer + ", " + songTitle + ")";

                        // If left blank, stop reading further rows.
                        if (string.IsNullOrWhiteSpace(answer))
                        {
                            // The first row with a blank answer ends the sheet, and anything below
                            // it is ignored.
                            break;
                        }

                        // 스킵조건 (TRUE일 경우 포함하지 않음)
                        if (!bool.TryParse(skipString, out bool skip))
                        {
                            // A blank or non-boolean skip cell fails the row; bool.TryParse
                            // accepts "true"/"False" in any case, and the throw is caught below so
                            // only this row is dropped.
                            throw new ArgumentNullException("Failed to parse skip string; was " + skipString);
                        }
                        if (skip)
                        {
                            _logger.Info($"Skipping {rowdesc} because skip was enabled");
                            continue;
                        }

                        // Splits the comma list, drops empty pieces, appends the main answer and
                        // normalizes each: answers "Foo Bar, fb" with answer "Foo Bar" give
                        // ["foobar", "fb", "foobar"], duplicates kept.
                        string[] answerList = (answers ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).Append(answer).Select(e => NormalizeAnswer(e)).ToArray();

                        // 시작: 0초, 끝: 3분
                        TimeSpan? startPoint = null;
                        TimeSpan? endPoint = null;
                        // 조각내기 시간을 파싱하는 구간  
                        if(!string.IsNullOrWhiteSpace(slice)) {
                            // "0:57~1:30" gives start 57 s and end 90 s; because empty pieces are
                            // removed, "~1:30" yields one piece that becomes the start, and "~"
                            // alone yields none, so t[0] throws and the row is dropped.
                            var t = slice.Split("~", StringSplitOptions.RemoveEmptyEntries); 
                            startPoint = ParseTime(t[0]);
                            if(t.Length >= 2)
                            {
                                endPoint = ParseTime(t[1]);
                            }
                        }
                        
                        if(startPoint is null) startPoint = TimeSpan.Zero;
                        // With no end given, an opening/ending row runs three minutes from its
                        // start; any other row runs _maxSliceTime.
                        if (endPoint is null) endPoint = startPoint + (!string.IsNullOrEmpty(opOrEd) ? TimeSpan.FromMinutes(3) : _maxSliceTime);

                        // Clamping applies only when there is no opening/ending value: with a 30 s
                        // maximum, "0:10~1:00" (50 s) becomes 0:10 to 0:40.
                        if ((endPoint - startPoint) > _maxSliceTime && string.IsNullOrEmpty(opOrEd))
                        {
                            _logger.Warn($"Duration of {rowdesc} {endPoint - startPoint} is longer than {_maxSliceTime}; reducing duration");
                            endPoint = startPoint + _maxSliceTime;
                        }

                        CacheEntry entry = new CacheEntry
                        {
                            OriginalAnswer = answer,
                            ChoseongHint = answerHint,
                            SongTitle = songTitle,
                            Category = category,
                            MusicLinkOrFilePath = originalLink,
                            StartTime = startPoint.Value,
                            EndTime = endPoint.Value,
                            AnswerList = answerList,
                            Hint = hint,
                            Hint2 = hint2,
                            OpeningOrEnding = opOrEd
                        };

                        // Rows with the same answer and title share one hash and its files; keep the first.
                        if (result.Any(e => e.Identifier == entry.Identifier))
                        {
                            // The linear scan over earlier entries makes this check quadratic in
                            // the number of rows.
                            throw new Exception("Duplicate of an earlier row " + rowdesc);
                        }

                        result.Add(entry);
                    }
                    catch (Exception e)
                    {
                        // i + 2 is the sheet's 1-based row number, since row 1 is the header and i
                        // = 0 is row 2.
                        _logger.Warn($"Failed to parse row #{i + 2}: {e}");
                    }
                    finally
                    {
                        // Advancing here keeps the reader in step with i even after continue or an
                        // exception.
                        reader.Read();
                    }
                }
            }

            _logger.Info($"Parsed {result.Count} Entries.");

            return result;
        }

        /// <summary>
        /// Null-aware equality for one field: both null is equal, one null is unequal, string
        /// arrays are compared element by element in order, and everything else uses Equals.
        /// </summary>
        private static bool IsFieldValueEqual(FieldInfo fi, object lhsObj, object rhsObj)
        {
            object lhs = fi.GetValue(lhsObj);
            object rhs = fi.GetValue(rhsObj);

            if (lhs == null && rhs != null || lhs != null && rhs == null)
            {
                return false;
            }
            else if (lhs == null && rhs == null)
            {
                return true;
            }
            else if (fi.FieldType == typeof(string[]))
            {
                return (lhs as string[]).SequenceEqual(rhs as string[]);
            }
            else
            {
                return lhs.Equals(rhs);
            }
        }

        /// <summary>
        /// Renders a field value for the plan log, with arrays joined by ", " and null shown as
        /// "(null)".
        /// </summary>
        private static string StringifyFieldValue(FieldInfo fi, object o)
        {
            object v = fi.GetValue(o);
            if (v == null)
            {
                return "(null)";
            }
            else if (v is string[])
            {
                return string.Join(", ", v as string[]);
            }
            else
            {
                return v.ToString();
            }
        }

        /// <summary>
        /// Generates a plan to update the cache such that it contains only the given new entries.
        /// </summary>
        /// <returns>An entry list to be considered for processing.</returns>
        public List<CacheEntry> GetPlan(List<CacheEntry> cached, List<CacheEntry> entries)
        {
            // Each identifier once, from either list, with cached identifiers first.
            string[] combinedIdentifiers = cached.Concat(entries)
                .Select(t => t.Identifier)
                .Distinct()
                .ToArray();

            List<CacheEntry> toDelete = new List<CacheEntry>();
            List<(CacheEntry origEntry, CacheEntry newEntry)> toUpdate = new List<(CacheEntry, CacheEntry)>();
            List<CacheEntry> toInsert = new List<CacheEntry>();

            foreach (string id in combinedIdentifiers)
            {
                // SingleOrDefault throws InvalidOperationException if either list holds this
                // Identifier more than once.
                CacheEntry fromCache = cached.SingleOrDefault(e => e.Identifier == id);
                CacheEntry fromEntries = entries.SingleOrDefault(e => e.Identifier == id);
                if (fromCache == null && fromEntries != null)
                {
                    // Insert this item.
                    toInsert.Add(fromEntries);
                }
                else if (fromCache != null && fromEntries == null)
                {
                    // Remove this item.
                    toDelete.Add(fromCache);
                }
                else if (fromCache != null && fromEntries != null)
                {
                    // Determine if any compared field has changed.
                    bool anyChange = false;
                    foreach (FieldInfo fi in CacheEntryCompareFields)
                    {
                        if (!IsFieldValueEqual(fi, fromCache, fromEntries))
                        {
                            anyChange = true;
                            break;
                        }
                    }

                    if (anyChange)
                    {
                        toUpdate.Add((fromCache, fromEntries));
                    }
                    else
                    {
                        // An unchanged entry inherits the cached segment count and is not returned
                        // for processing.
                        fromEntries.SegmentCount = fromCache.SegmentCount;
                        continue;
                    }
                }
                else
                {
                    throw new Exception($"Identifier {id} is missing");
                }
            }

            // Display plan to user
            _logger.Info("*** UPDATE PLAN ***");
            _logger.Info($"Insert: {toInsert.Count} entries");
            foreach (CacheEntry e in toInsert)
            {
                _logger.Info($"    {e.Identifier}");
            }
            _logger.Info($"Delete: {toDelete.Count} entries");
            foreach (CacheEntry e in toDelete)
            {
                _logger.Info($"    {e.Identifier}");
            }
            _logger.Info($"Update: {toUpdate.Count} entries");
            foreach ((CacheEntry origEntry, CacheEntry newEntry) in toUpdate)
            {
                _logger.Info("    " + newEntry.Identifier + ":");
                // Repeats the comparison only to log each changed field, for example "StartTime:
                // 00:00:10 -> 00:00:20".
                foreach (FieldInfo fi in CacheEntryCompareFields)
                {
                    if (!IsFieldValueEqual(fi, origEntry, newEntry))
                    {
                        _logger.Info("        " + fi.Name + ": " + StringifyFieldValue(fi, origEntry) + " -> " + StringifyFieldValue(fi, newEntry));
                    }
                }
            }
            if (!toInsert.Any() && !toDelete.Any() && !toUpdate.Any())
            {
                _logger.Warn("There is nothing to do.");
            }

            // Deletions are only logged; the caller gets the inserts, then the new versions of the
            // updated entries.
            return toInsert.Concat(toUpdate.Select(t => t.newEntry)).ToList();
        }

        /// <summary>
        /// "0:57" 같은 시간 포맷 문자열을 TimeSpan으로 변환합니다.
        /// </summary>
        /// <param name="s">변환할 문자열</param>
        /// <returns>TimeSpan 타입의 시간 오브젝트</returns>
        internal static TimeSpan ParseTime(string s)
        {
            // 설정내용을 콜론(:)으로 잘라 String 배열로 저장한다.
            var timeArray = s.Split(":");

            // 리턴한다.
            return new TimeSpan(0, int.Parse(timeArray[0]), int.Parse(timeArray[1]));
        }
    }
}
