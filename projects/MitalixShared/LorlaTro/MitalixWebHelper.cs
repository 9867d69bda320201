namespace LorlaTro
{
    public static class MitalixWebHelper
    {
        /// <summary>
        /// The form in which URLs are compared: lower case, without the scheme and "www."; a trailing '/' stays.
        /// </summary>
        public static string FormatURL(string url)
        {
            string formatted = (url ?? string.Empty).Trim().ToLower();
            int scheme = formatted.IndexOf("://");
            if (scheme >= 0)
            {
                formatted = formatted.Substring(scheme + 3);
            }

            return formatted.StartsWith("www.") ? formatted.Substring(4) : formatted;
        }
    }
}
