namespace VelreBex
{
    /// <summary>
    /// Plain data holder; every property is settable and none is validated.
    /// </summary>
    public class BrowserURL
    {
        public string Browser { get; set; }
        public string URL { get; set; }
        public int TabID { get; set; }
        public string RequestId { get; set; }
    }
}
