using System;
using System.IO;
using System.Net.Http;
using Android.OS;
using Android.Print;
using Java.IO;

namespace ParentConnectionMobile.Android
{
	/// <summary>
	/// Pdf print document adapter.
	/// </summary>
	public class PdfPrintDocumentAdapter: PrintDocumentAdapter
	{
        #region Private Fields

        /// <summary>
        /// The pdf URL.
        /// </summary>
        private string pdfUrl;

        /// <summary>
        /// The name of the job.
        /// </summary>
        private string jobName;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PdfPrintDocumentAdapter"/> class.
        /// </summary>
        /// <param name="jobName">Job name.</param>
        /// <param name="pdfUrl">Pdf URL.</param>
		public PdfPrintDocumentAdapter(string jobName, string pdfUrl)
        {
            this.jobName = jobName;
            this.pdfUrl = pdfUrl;
        }

        #endregion

        #region Overridden Methods

        /// <summary>
        /// Raises the layout event.
        /// </summary>
        /// <param name="oldAttributes">Old attributes.</param>
        /// <param name="newAttributes">New attributes.</param>
        /// <param name="cancellationSignal">Cancellation signal.</param>
        /// <param name="callback">Callback.</param>
        /// <param name="extras">Extras.</param>
        public override void OnLayout(PrintAttributes oldAttributes, PrintAttributes newAttributes, CancellationSignal cancellationSignal, PrintDocumentAdapter.LayoutResultCallback callback, Bundle extras)
        {
            // Cancellation is reported before any layout result is sent.
            if (cancellationSignal.IsCanceled)
            {
                callback.OnLayoutCancelled();
                return;
            }

            // Information about the resulting PDF document
            var info = new PrintDocumentInfo.Builder(this.jobName)
                                            .SetContentType(PrintContentType.Document)
                                            .Build();

            // No page count is set, so the framework treats it as unknown. Passing true reports
            // that the content changed.
            callback.OnLayoutFinished(info, true);
        }

        /// <summary>
        /// Raises the write event.
        /// </summary>
        /// <param name="pages">Pages.</param>
        /// <param name="destination">Destination.</param>
        /// <param name="cancellationSignal">Cancellation signal.</param>
        /// <param name="callback">Callback.</param>
        public async override void OnWrite(PageRange[] pages, ParcelFileDescriptor destination, CancellationSignal cancellationSignal, PrintDocumentAdapter.WriteResultCallback callback)
        {
            try
            {
                // The whole PDF is downloaded from pdfUrl on each write. The framework's call
                // returns at this await, and the outcome arrives later through the callback.
                using (var client = new HttpClient())
                using (Stream input = await client.GetStreamAsync(pdfUrl))
                using (var output = new FileOutputStream(destination.FileDescriptor))
                {
                    // Copies 1 KB at a time until Read returns 0 at end of stream.
                    byte[] buf = new byte[1024];
                    int bytesRead;

                    do
                    {
                        bytesRead = input.Read(buf, 0, buf.Length);
                        if (bytesRead > 0)
                        {
                            output.Write(buf, 0, bytesRead);
                        }
                    }
                    while (bytesRead > 0);

                    // Always reports all pages, whatever range was requested.
                    callback.OnWriteFinished(new PageRange[] { PageRange.AllPages });
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                callback.OnWriteFailed(ex.Message);
            }
        }

        #endregion
    }
}
