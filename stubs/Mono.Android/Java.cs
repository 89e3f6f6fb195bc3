// Stand-in for Android's Java interop types (Java.*): not Android, just what this project calls.
using System;

namespace Java.Net
{
    public class UnknownHostException : Exception
    {
        public UnknownHostException(string message = null) : base(message) { }
    }
}
