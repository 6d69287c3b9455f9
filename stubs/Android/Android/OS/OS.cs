// Stand-in for Android.OS: wake locks, cancellation signals and file descriptors handed over by the platform.
using System;
using System.IO;

namespace Android.OS
{
    public enum WakeLockFlags
    {
        Partial = 1
    }

    public class PowerManager : Java.Lang.Object
    {
        static readonly PowerManager instance = new PowerManager();

        public static PowerManager FromContext(Android.Content.Context context) => instance;

        public WakeLock NewWakeLock(WakeLockFlags levelAndFlags, string tag) => new WakeLock(tag);

        /// <summary>Reference counted: each Acquire needs one Release.</summary>
        public class WakeLock : Java.Lang.Object
        {
            readonly string tag;
            int count;

            internal WakeLock(string tag)
            {
                this.tag = tag;
            }

            public void Acquire()
            {
                lock (this)
                {
                    count++;
                }
            }

            public void Release()
            {
                lock (this)
                {
                    if (count == 0)
                    {
                        throw new InvalidOperationException("WakeLock under-locked " + tag);
                    }
                    count--;
                }
            }
        }
    }

    public sealed class CancellationSignal : Java.Lang.Object
    {
        public bool IsCanceled { get; private set; }

        public void Cancel() => IsCanceled = true;
    }

    /// <summary>A descriptor the platform opens for the app; here a file written from its start.</summary>
    public class ParcelFileDescriptor : Java.Lang.Object
    {
        public ParcelFileDescriptor(string path)
        {
            FileDescriptor = new Java.IO.FileDescriptor(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 0));
        }

        public Java.IO.FileDescriptor FileDescriptor { get; }

        public override void Dispose() => FileDescriptor.Stream.Dispose();
    }
}
