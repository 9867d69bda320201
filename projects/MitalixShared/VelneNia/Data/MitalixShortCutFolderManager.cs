/*
 * Keeps one folder's shortcuts as an ordered list. AddShortCut rejects a title and URL pair
 * already present, ignoring case, and places other entries by treating the position as a list
 * index. RemoveShortCut drops the first entry matching exactly. UpdatesComplete gives entries at
 * position -1 numbers after the current highest, sorts by position, and then renumbers everything
 * to 0, 1, 2 and so on, so positions are only contiguous after it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolleNor;

namespace VelneNia.Data
{
    public class MitalixShortCutFolderManager : List<MitalixShortCutData>
    {
        public MitalixShortCutFolderManager(string folderName)
        {
            FolderName = folderName;
        }

        public string FolderName { get; private set; }

        public void AddShortCut(int position, string title, string url)
        {
            if (IsDuplicate(title, url))
            {
                MitalixLogger.Log(LoggingLevel.WARNING,
                    $"Master: Adding {FolderName}, {position}, {title}, {url} ... failed duplicate");
            }
            else
            {
                MitalixShortCutData insertItem = new MitalixShortCutData(position, title, url);
                // A negative or too-large position, such as -1, appends the item. UpdatesComplete
                // numbers it later.
                if (position >= this.Count() || position < 0)
                {
                    Add(insertItem);
                }
                else if (this[position].Position == position)
                {
                    Insert(position + 1, insertItem);
                }
                else
                {
                    Insert(position, insertItem);
                }
            }
        }

        public bool RemoveShortCut(int position, string title, string url)
        {
            bool returnValue = false;
            // The break right after Remove is needed, because continuing to enumerate a List after
            // changing it throws.
            foreach (MitalixShortCutData favouriteData in this)
            {
                if (favouriteData.MatchingEntry(position, title, url))
                {
                    Remove(favouriteData);
                    returnValue = true;
                    break;
                }
            }

            return returnValue;
        }

        protected bool IsDuplicate(string title, string url)
        {
            bool returnValue = false;
            foreach (MitalixShortCutData favouriteData in this)
            {
                if (favouriteData.Title.Equals(title, StringComparison.CurrentCultureIgnoreCase) && 
                    favouriteData.Url.Equals(url, StringComparison.CurrentCultureIgnoreCase))
                {
                    returnValue = true;
                    break;
                }
            }

            return returnValue;
        }

        protected void ResolveUnknowns()
        {
            // Numbering continues from the highest Position. With positions [0, 3, -1, -1], the
            // two -1 entries become 4 and 5 in list order.
            int position = Count > 0 ? this.Max(m => m.Position) : 0;

            foreach (MitalixShortCutData mitalixShortCutData in this.Where(x => x.Position.Equals(-1)))
            {
                position++;
                mitalixShortCutData.Position = position;
            }
        }

        public void UpdatesComplete()
        {
            ResolveUnknowns();
            // List.Sort is not stable, so entries with equal Position may end up in any order
            // before they are renumbered.
            Sort((x, y) => x.Position.CompareTo(y.Position));

            int i = 0;
            foreach (MitalixShortCutData mitalixShortCutData in this)
            {
                mitalixShortCutData.Position = i;
                i++;
            }
        }
    }
}
