/// <summary>
/// moz_bookmarks.type: a bookmark or a folder.
/// </summary>
public enum FireFoxBookmarkType
{
    Item = 1,
    Folder = 2
}
