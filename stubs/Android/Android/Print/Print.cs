// Stand-in for Android.Print: the adapter a print job calls (layout, then write) and the callbacks it answers.
using Android.OS;

namespace Android.Print
{
    public class PrintAttributes : Java.Lang.Object
    {
    }

    public enum PrintContentType
    {
        Document = 0
    }

    public sealed class PageRange : Java.Lang.Object
    {
        public static readonly PageRange AllPages = new PageRange();
    }

    public sealed class PrintDocumentInfo : Java.Lang.Object
    {
        public string Name { get; private set; }
        public PrintContentType ContentType { get; private set; }

        public sealed class Builder : Java.Lang.Object
        {
            readonly PrintDocumentInfo info = new PrintDocumentInfo();

            /// <summary>
            /// Accepts any name; Android throws IllegalArgumentException for an empty one.
            /// </summary>
            public Builder(string name)
            {
                info.Name = name;
            }

            public Builder SetContentType(PrintContentType type)
            {
                info.ContentType = type;
                return this;
            }

            /// <summary>
            /// Returns the builder's own instance, so later setter calls alter documents already
            /// built; Android returns a copy.
            /// </summary>
            public PrintDocumentInfo Build() => info;
        }
    }

    public abstract class PrintDocumentAdapter : Java.Lang.Object
    {
        public abstract void OnLayout(PrintAttributes oldAttributes, PrintAttributes newAttributes, CancellationSignal cancellationSignal, LayoutResultCallback callback, Bundle extras);

        public abstract void OnWrite(PageRange[] pages, ParcelFileDescriptor destination, CancellationSignal cancellationSignal, WriteResultCallback callback);

        public abstract class LayoutResultCallback : Java.Lang.Object
        {
            public virtual void OnLayoutFinished(PrintDocumentInfo info, bool changed)
            {
            }

            public virtual void OnLayoutCancelled()
            {
            }
        }

        public abstract class WriteResultCallback : Java.Lang.Object
        {
            public virtual void OnWriteFinished(PageRange[] pages)
            {
            }

            public virtual void OnWriteFailed(string error)
            {
            }
        }
    }
}
