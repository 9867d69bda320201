/*
 * Holds one shortcut's position, title and URL, and checks whether an entry matches given values.
 */
namespace VelneNia.Data
{
    public class MitalixShortCutData
    {
        public MitalixShortCutData(int position, string title, string url)
        {
            Position = position;
            Title = title;
            Url = url;
        }

        public string Title  { get; set; } = "";
        public string Url { get; set; } = "";
        public int Position { get; set; }

        /// <summary>
        /// True only when all three fields match exactly. The string checks here are
        /// case-sensitive.
        /// </summary>
        public bool MatchingEntry(int position, string title, string url)
        {
            return Position == position && Title == title && Url == url;
        }

        public bool MatchingEntry(MitalixShortCutData matchingItem)
        {
            return MatchingEntry(matchingItem.Position, matchingItem.Title, matchingItem.Url);
        }
    }
}
