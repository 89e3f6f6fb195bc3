// Stand-in for Android's Java interop types (Java.*): not Android, just what this project calls,
// written from how its files call them.
using System;

namespace Java.Lang
{
    /// <summary>A Java object; a string converts to one and compares by value (view tags).</summary>
    public class Object
    {
        string text;

        public static implicit operator Object(string text) => text == null ? null : new Object { text = text };

        public override string ToString() => text ?? base.ToString();

        public override bool Equals(object other) => text == null ? ReferenceEquals(this, other) : other is Object o && o.text == text;

        public override int GetHashCode() => text?.GetHashCode() ?? base.GetHashCode();
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }

        public string AbsolutePath { get; }
    }
}

namespace Java.Net
{
    public class UnknownHostException : Exception
    {
        public UnknownHostException(string message = null) : base(message) { }
    }
}
