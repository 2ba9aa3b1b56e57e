using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace Worker
{
    /// <summary>
    /// One spreadsheet row as cached. Identifier is its key, and HashString is derived from
    /// Identifier.
    /// </summary>
    public sealed class CacheEntry
    {
        /// <summary>
        /// The original correct answer. 노래 제목. May contain spaces.
        /// </summary>
        public string OriginalAnswer;

        /// <summary>
        /// The song title. 정답. May contain spaces.
        /// </summary>
        public string SongTitle;

        /// <summary>
        /// The first hint. 초성퀴즈 필드. May contain spaces.
        /// </summary>
        public string Hint;

        /// <summary>
        /// The second hint. 초성퀴즈 두 번째 힌트. May contain spaces.
        /// </summary>
        public string Hint2;

        /// <summary>
        /// The choseong hint. 초성. May contain spaces.
        /// </summary>
        public string ChoseongHint;

        /// <summary>
        /// The answer(s). 초성퀴즈 필드. 정답 쉼표로 분리. May not contain spaces.
        /// </summary>
        public string[] AnswerList;

        /// <summary>
        /// The music URL or file path.
        /// </summary>
        public string MusicLinkOrFilePath;

        /// <summary>
        /// The start time.
        /// </summary>
        public TimeSpan StartTime;

        /// <summary>
        /// The end time.
        /// </summary>
        public TimeSpan EndTime;

        /// <summary>
        /// The number of segments. Not compared when planning updates.
        /// </summary>
        [DoNotCompare]
        public int SegmentCount;

        /// <summary>
        /// The category. 종류.
        /// </summary>
        public string Category;

        /// <summary>
        /// Whether it is an opening or ending. 영화,애니 필드. 여/남/혼/소...
        /// </summary>
        public string OpeningOrEnding;

        private string _hashString = null;
        public string HashString
        {
            get
            {
                // Computed on first read and then kept, so later edits to OriginalAnswer or
                // SongTitle leave it unchanged.
                if (_hashString == null)
                {
                    using (MD5 md5 = MD5.Create())
                    {
                        // MD5 of the UTF-16 bytes of Identifier, written as 32 uppercase hex
                        // digits.
                        byte[] hash = md5.ComputeHash(Encoding.Unicode.GetBytes(Identifier));
                        _hashString = string.Join(string.Empty, hash.Select(ch => ch.ToString("X2")));
                    }
                }
                return _hashString;
            }
        }

        /// <summary>
        /// Key for duplicate detection and plan matching. OriginalAnswer "A" and SongTitle "B" give
        /// "A, B".
        /// </summary>
        [JsonIgnore]
        public string Identifier => OriginalAnswer + ", " + SongTitle;

        /// <summary>
        /// Always throws, so instances cannot be hash-set or dictionary keys. Match them by
        /// Identifier instead.
        /// </summary>
        public override int GetHashCode()
        {
            throw new InvalidOperationException();
        }
    }
}
