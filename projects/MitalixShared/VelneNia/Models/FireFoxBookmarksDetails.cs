public class FireFoxBookmarksDetails
{
    public string url { get; set; }
    public long position { get; set; }
    public string title { get; set; }
    public long parent { get; set; }
}
