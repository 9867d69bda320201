/*
 * Holds settings that apply across browsers: data optimization, event logging, file deletion
 * throttling with its limit, and two URL lists, both created empty so callers can read them
 * without null checks.
 */
namespace LorlaTro.MitalixConfiguration
{
    public class AdvancedSettings
    {
        public bool DataOptimization
        {
            get;
            set;
        }

        public UrlSettings URLBlackList
        {
            get;
            set;
        } = new UrlSettings();

        public UrlSettings URLWhiteList
        {
            get;
            set;
        } = new UrlSettings();

        public bool EventLogging
        {
            get;
            set;
        }

        public bool FileDeletionThrottle
        {
            get;
            set;
        }

        public int FileDeletionThrottleLimit
        {
            get;
            set;
        }
    }
}
