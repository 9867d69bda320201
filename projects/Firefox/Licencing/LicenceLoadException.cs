/*
 * Exception raised for each way a licence file can be rejected, optionally wrapping the underlying
 * cause.
 */
using System;

namespace Licencing
{
    [Serializable]
    class LicenceLoadException : Exception 
    {
        public LicenceLoadException(string message) : base(message) { }

        public LicenceLoadException(string message, Exception innerException) : base(message, innerException) { }
    }
}
