using System;

namespace LorlaTro
{
    public class CookieDetails
    {
        public string cookieURL;
        public string cookieName;
        public DateTime creationTime;
        public DateTime expiredTime;
        public DateTime lastAccessedTime;
    }
}
