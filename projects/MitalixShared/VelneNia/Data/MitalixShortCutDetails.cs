/*
 * Describes a shortcut by folder, title, URL, shortcut-bar and menu-item flags and position. It
 * offers two ways to compare entries: an exact check on all six fields, and a looser check that
 * ignores position and letter case. It can also make a copy with characters stripped from the
 * names, and it can test whether two lists hold the same entries using the exact check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelneNia.BrowserManagers;
using VelneNia.Interfaces;
using Newtonsoft.Json;

namespace VelneNia.Data
{
    public class MitalixShortCutDetails
    {
        public string FolderName { get; set; }
        public string ShortcutTitle { get; set; }
        public string URL { get; set; }
        public bool IsShortcutBar { get; set; }
        public bool IsMenuItem { get; set; } = false;
        public int position { get; set; } = 0;

        /// <summary>
        /// Exact, case-sensitive match on all six fields, position included.
        /// </summary>
        public bool Compare(MitalixShortCutDetails matchItem)
        {
            return FolderName == matchItem.FolderName && ShortcutTitle == matchItem.ShortcutTitle &&
                   URL == matchItem.URL && IsShortcutBar == matchItem.IsShortcutBar &&
                   IsMenuItem == matchItem.IsMenuItem && position == matchItem.position;
        }

        /// <summary>
        /// Leaves out position and ignores case, so the same shortcut at another index still
        /// matches. FolderName, ShortcutTitle and URL must be non-null on this instance, since
        /// Equals is called on them.
        /// </summary>
        public bool CompareMove(MitalixShortCutDetails matchItem)
        {
            return FolderName.Equals(matchItem.FolderName, StringComparison.CurrentCultureIgnoreCase)
                   && ShortcutTitle.Equals(matchItem.ShortcutTitle, StringComparison.CurrentCultureIgnoreCase)
                   && URL.Equals(matchItem.URL, StringComparison.CurrentCultureIgnoreCase)
                   && IsShortcutBar == matchItem.IsShortcutBar
                   && IsMenuItem == matchItem.IsMenuItem;
        }

        /// <summary>
        /// remove invalid character from the folder name and shortcut title.
        /// </summary>
        public MitalixShortCutDetails CreateCleanCopy()
        {
            // The folder name keeps backslashes while the title loses them too, so "a\b:c" becomes
            // "a\bc" as a folder but "abc" as a title. URL, flags and position are copied
            // unchanged.
            return new MitalixShortCutDetails
            {
                FolderName =    FolderName.Replace("/", "").Replace(":", "").Replace("*", "")
                                         .Replace("?", "").Replace("\"", "").Replace("<", "")
                                         .Replace(">", "").Replace("|", ""),
                ShortcutTitle = ShortcutTitle.Replace("\\", "").Replace("/", "").Replace(":", "").Replace("*", "")
                                             .Replace("?", "").Replace("\"", "").Replace("<", "").Replace(">", "")
                                             .Replace("|", ""),
                URL = URL,
                IsShortcutBar = IsShortcutBar,
                IsMenuItem = IsMenuItem,
                position = position
            };
        }

        /// <summary>
        /// Lists of different length give false straight away. Otherwise each source item needs at
        /// least one target that passes Compare. One target can satisfy several source items, so
        /// source [A, A] against target [A, B] still returns true.
        /// </summary>
        public static bool CompareShortListMatches(List<MitalixShortCutDetails> shortcutsSource,
            List<MitalixShortCutDetails> shortcutsTarget)
        {
            bool returnValue = true;
            if (shortcutsTarget.Count != shortcutsSource.Count)
            {
                returnValue = false;
            }
            else
            {
                foreach (MitalixShortCutDetails aItem in shortcutsSource)
                {
                    bool matched = false;
                    foreach (MitalixShortCutDetails bItem in shortcutsTarget)
                    {
                        if (bItem.Compare(aItem))
                        {
                            matched = true;
                        }
                    }

                    if (!matched)
                    {
                        returnValue = false;
                        break;
                    }
                }
            }

            return returnValue;
        }
    }
}
