public class FireFoxBookmarks
{
    public long id { get; set; }
    public string title { get; set; }
    public long parent { get; set; }
    public string guid { get; set; }
}

public class FireFoxBookmarkFullList
{
    public long id { get; set; }
    public long type { get; set; }
    public long parent { get; set; }
    public string title { get; set; }
    public long position { get; set; }
    public string url { get; set; }
    public string guid { get; set; }
}

public class FireFoxPlaces
{
    public long id { get; set; }
    public string title { get; set; }
    public string guid { get; set; }
}
