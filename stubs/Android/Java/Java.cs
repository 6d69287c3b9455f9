// Stand-in for Java.Lang.Object and the Java.IO members the app calls.
using System;
using System.IO;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        // A plain value read from a Bundle.
        readonly object value;

        public Object()
        {
        }

        Object(object value)
        {
            this.value = value;
        }

        internal static Object Box(object value) => value == null ? null : value as Object ?? new Object(value);

        public static explicit operator string(Object o) =>
            o == null ? null : o.value as string ?? throw new InvalidCastException("Not a java.lang.String: " + (o.value ?? o.GetType()));

        /// <summary>
        /// Empty here; in Xamarin.Android, Dispose releases the Java peer's handle.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}

namespace Java.IO
{
    public class FileDescriptor : Java.Lang.Object
    {
        internal FileDescriptor(Stream stream)
        {
            Stream = stream;
        }

        internal Stream Stream { get; }
    }

    public class FileOutputStream : Java.Lang.Object
    {
        readonly FileDescriptor fd;

        public FileOutputStream(FileDescriptor fd)
        {
            this.fd = fd;
        }

        public void Write(byte[] buffer, int offset, int count) => fd.Stream.Write(buffer, offset, count);

        public override void Dispose() => fd.Stream.Dispose();
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }
}
