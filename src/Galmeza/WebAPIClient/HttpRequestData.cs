using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Galmeza.WebAPIClient
{
	/// <summary>
	/// Interface for HttpRequestData
	/// </summary>
	public interface IHttpRequestData
	{
		long Length{ get; }
		string ContentType{ get; }
		Stream GetStream ();
		void Close();
	}

	/// <summary>
	/// Binary http request data.
	/// </summary>
	public class BinaryHttpRequestData : IHttpRequestData
	{
		private string contentType;
		private byte[] data;

		public BinaryHttpRequestData ()
		{
			this.contentType = null;
		}

		public BinaryHttpRequestData (string contentType, byte[] data)
		{
			this.contentType = contentType;
			this.data = data;
		}

		public BinaryHttpRequestData (string contentType, string data)
		{
			this.contentType = contentType;
			this.data = System.Text.Encoding.Default.GetBytes (data);
		}

		public long Length{
			get { 
				if (data != null) {
					return data.Length;
				} else {
					return 0;
				}
			}
		}

		public string ContentType{ get { return contentType; } }

		public Stream GetStream ()
		{
			if (data != null) {
				return new MemoryStream (data);
			} else {
				return new MemoryStream ();
			}
		}

		public void Close()
		{}
	}

	/// <summary>
	/// Http form data.
	/// </summary>
	public class HttpFormData : List<BaseHttpFormItem>, IHttpRequestData
	{
		private bool initialized = false;

		private string tempFileName = null;
		private long length = 0;
		private string contentType = null;
		private string boundary = null;
		private byte[] data = null;

		/// <summary>
		/// Gets the length.
		/// </summary>
		/// <value>The length.</value>
		public long Length{
			get{
				Init ();
				return length;
			}
		}

		/// <summary>
		/// Gets the type of the content.
		/// </summary>
		/// <value>The type of the content.</value>
		public string ContentType{
			get{
				Init ();
				return contentType;
			}
		}

		/// <summary>
		/// Gets the boundary.
		/// </summary>
		/// <value>The boundary.</value>
		public string Boundary{
			get{ 
				Init ();
				return boundary;
			}
		}

		/// <summary>
		/// Gets the stream.
		/// </summary>
		/// <returns>The stream.</returns>
		public Stream GetStream()
		{
			Init ();
			// The data check comes first: URL-encoded bodies are kept in memory and multipart ones
			// on disk.
			if (data != null) {
				return new MemoryStream (data);
			} else if (tempFileName != null) {
				return File.OpenRead (tempFileName);
			} else {
				return new MemoryStream ();
			}
		}

		private bool forceMultipartFormData = false;
		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="HttpFormData"/> forces multipart form data.
		/// </summary>
		/// <value><c>true</c> if force multipart form data; otherwise, <c>false</c>.</value>
		public bool ForceMultipartFormData{
			get{
				return forceMultipartFormData;
			}
			set{
				// Changing the mode discards any encoded body so the next access rebuilds it.
				if (forceMultipartFormData != value) {
					forceMultipartFormData = value;
					Reset ();
				}
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Galmeza.WebAPIClient.HttpFormData"/> class.
		/// </summary>
		public HttpFormData ()
		{ }

		public void Close()
		{
			Reset ();
		}

		/// <summary>
		/// Reset this instance.
		/// </summary>
		public void Reset()
		{
			try{
				if (data != null) {
					data = null;
				}
			}catch{}
			try{
				if ((!String.IsNullOrEmpty(tempFileName)) && File.Exists(tempFileName)) {
					File.Delete(tempFileName);
				}
			}catch{}
			tempFileName = null;
			contentType = null;
			length = 0;
			boundary = null;
			initialized = false;
		}

		/// <summary>
		/// Init this instance.
		/// </summary>
		private void Init()
		{
			// The body is built once and cached; items added after this are not sent until Reset
			// is called.
			if (!initialized) {
				if (RequiresMultipartFormData ()) {
					data = null;
					// Setting the mode here goes through the property, but Reset only runs when
					// the value changes.
					ForceMultipartFormData = true;
					boundary = GenerateBoundary ();
					contentType = "multipart/form-data; boundary=" + boundary;
					tempFileName = GetTempFileName ();
					using (var fs = File.OpenWrite (tempFileName)) {
						MultipartWrite (fs, boundary);
					}
					// The size is taken from the written file, because the item content is
					// streamed straight to it.
					length = FileLen (tempFileName);
				} else {
					this.ForceMultipartFormData = false;
					boundary = null;
					contentType = "application/x-www-form-urlencoded";
					data = UrlEncodeBytes ();
					tempFileName = null;
					// length counts UTF-8 bytes, not characters.
					length = data.Length;
				}
				initialized = true;
			}
		}

		/// <summary>
		/// Files the length.
		/// </summary>
		/// <returns>The length.</returns>
		/// <param name="fileName">File name.</param>
		private long FileLen(string fileName)
		{
			try{
				var fi = new FileInfo (fileName);
				if (fi.Exists) {
					return fi.Length;
				} else {
					return 0;
				}
			}catch{
				return 0;
			}
		}

		/// <summary>
		/// Gets the name of the temp file.
		/// </summary>
		/// <returns>The temp file name.</returns>
		private string GetTempFileName()
		{
			var dirPath = Path.GetTempPath ();
			int i = 0;
			string fileName;
			// Takes the first unused name from TempHttpPostData_1.dat upward, so the names repeat
			// once earlier files are deleted.
			do {
				i++;
				fileName = Path.Combine (dirPath, "TempHttpPostData_" + i + ".dat");
			} while(File.Exists (fileName));
			return fileName;
		}

		/// <summary>
		/// Adds the value.
		/// </summary>
		/// <returns>The value.</returns>
		/// <param name="name">Name.</param>
		/// <param name="value">Value.</param>
		public HttpFormValue AddValue(string name, string value)
		{
			HttpFormValue fv = new HttpFormValue (name, value);
			base.Add (fv);
			return fv;
		}

		/// <summary>
		/// Index of the specified name.
		/// </summary>
		/// <returns>The of.</returns>
		/// <param name="name">Name.</param>
		public int IndexOf(string name)
		{
			return IndexOf (name, 0);
		}

		/// <summary>
		/// Index of the specified name.
		/// </summary>
		/// <returns>The of.</returns>
		/// <param name="name">Name.</param>
		/// <param name="startIndex">Start index.</param>
		public int IndexOf(string name, int startIndex)
		{
			// Names match without regard to case; a negative start is clamped to 0; -1 means no
			// match.
			for (int i = Math.Max (0, startIndex); i < this.Count; i++) {
				if (string.Equals (this [i].Name, name, StringComparison.OrdinalIgnoreCase)) {
					return i;
				}
			} 
			return -1;
		}

		/// <summary>
		/// Url the encode.
		/// </summary>
		/// <returns>The encode.</returns>
		public string UrlEncode()
		{
			var sb = new StringBuilder ();
			foreach (BaseHttpFormItem hfi in this) {
				if (sb.Length > 0) {
					sb.Append ("&");
				}
				sb.Append (WebUtility.UrlEncode (hfi.Name));
				sb.Append ("=");
				// Throws for an HttpFile, but UrlEncode is reached only when no item needs
				// multipart.
				sb.Append (WebUtility.UrlEncode (hfi.GetStringValue ()));
			}
			return sb.ToString ();
		}

		/// <summary>
		/// Url the encode bytes.
		/// </summary>
		/// <returns>The encode bytes.</returns>
		public byte[] UrlEncodeBytes()
		{
			var s = this.UrlEncode ();
			return System.Text.Encoding.UTF8.GetBytes (s);
		}

		/// <summary>
		/// Multipart write.
		/// </summary>
		/// <param name="stream">Stream.</param>
		/// <param name="boundary">Boundary.</param>
		protected void MultipartWrite(Stream stream, string boundary)
		{
			// Disposing the writer also closes the stream it wraps. Multipart lines end in CRLF on
			// every platform.
			using (var writer = new StreamWriter (stream) { NewLine = "\r\n" }) {
				foreach (BaseHttpFormItem fv in this) {
					// Each part begins with "--" plus the boundary, and the body ends with "--"
					// plus the boundary plus "--".
					writer.Write ("--");
					writer.WriteLine (boundary);
					fv.MultipartWrite (writer);
					writer.WriteLine ("");
				}
				writer.Write ("--");
				writer.Write (boundary);
				writer.WriteLine ("--");
			}
		}

		/// <summary>
		/// Requireses the multipart form data.
		/// </summary>
		/// <returns><c>true</c>, if multipart form data was requiresed, <c>false</c> otherwise.</returns>
		protected bool RequiresMultipartFormData()
		{
			if (forceMultipartFormData) {
				return true;
			} else {
				foreach (BaseHttpFormItem bhfi in this) {
					if (bhfi.RequiresMultipartFormData) {
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Generates the boundary.
		/// </summary>
		/// <returns>The boundary.</returns>
		protected string GenerateBoundary ()
		{
			var sb = new StringBuilder ();
			sb.Append ("---------------------------");
			sb.Append (RandomString (13));
			return sb.ToString ();
		}

		/// <summary>
		/// Generates a random string
		/// </summary>
		/// <returns>The string.</returns>
		/// <param name="length">Length.</param>
		protected string RandomString(int length)
		{
			// The list of 31 characters leaves out vowels.
			char[] chars = new char[]{ 'b', 'c', 'd', 'f', 'g', 'h', 'j', 'k', 'l', 'm', 'n', 'p', 'q', 'r', 's', 't', 'v', 'w', 'x', 'y', 'z', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
			var sb = new StringBuilder ();
			var random = new Random();
			for (int i = 1; i <= length; i++) {
				// The upper bound of Next is exclusive, so the last character '9' is never picked.
				sb.Append (chars [random.Next (0, chars.Length - 1)]);
			}
			return sb.ToString ();
		}


	}

	/// <summary>
	/// Base http form item.
	/// </summary>
	public abstract class BaseHttpFormItem
	{
		public string Name{ get; set; }
		public abstract bool RequiresMultipartFormData{ get; }
		public abstract void MultipartWrite (StreamWriter writer);
		public abstract string GetStringValue();

		protected void WriteMultipartHeader(StreamWriter writer, string name)
		{
			WriteMultipartHeader (writer, name, null, null, MimeTransferEncoding.Unknown);
		}

		protected void WriteMultipartHeader(StreamWriter writer, string name, string fileName, string contentType)
		{
			WriteMultipartHeader (writer, name, fileName, contentType, MimeTransferEncoding.Binary);
		}

		protected void WriteMultipartHeader(StreamWriter writer, string name, string fileName, string contentType, MimeTransferEncoding transferEncoding)
		{
			//Content-Disposition: form-data; name="fff"; filename="fff"
			writer.Write ("Content-Disposition: ");
			// Every part of a multipart/form-data body, a file included, is "form-data".
			writer.Write ("form-data");
			// Names are quoted, so that spaces and ";" in them stay part of the name.
			if (!String.IsNullOrEmpty (name)) {
				writer.Write ("; name=\"");
				writer.Write (EncodeHeaderString (name));
				writer.Write ("\"");
			}
			if (!String.IsNullOrEmpty (fileName)) {
				writer.Write ("; filename=\"");
				writer.Write (EncodeHeaderString (fileName));
				writer.Write ("\"");
			}
			writer.WriteLine ("");
			//Content-Type: text/plain
			if (!String.IsNullOrEmpty (contentType)) {
				writer.Write ("Content-Type: ");
				writer.WriteLine (contentType);
			}
			//Content-Transfer-Encoding: binary
			switch (transferEncoding) {
			case MimeTransferEncoding.Base64:
				writer.WriteLine ("Content-Transfer-Encoding: base64");
				break;
			case MimeTransferEncoding.QuotedPrintable:
				writer.WriteLine ("Content-Transfer-Encoding: quoted-printable");
				break;
			case MimeTransferEncoding.SevenBit:
				writer.WriteLine ("Content-Transfer-Encoding: 7bit");
				break;
			case MimeTransferEncoding.EightBit:
				writer.WriteLine ("Content-Transfer-Encoding: 8bit");
				break;
			case MimeTransferEncoding.Binary:
				writer.WriteLine ("Content-Transfer-Encoding: binary");
				break;
			default:
				//leave it out
				break;
			}
			writer.WriteLine ("");
			writer.Flush ();
		}

		protected void WriteMultipartContent(StreamWriter writer, Stream contentStream)
		{
			// The writer is flushed first so that the headers already buffered come before the raw
			// bytes written to the base stream.
			writer.Flush ();
			contentStream.CopyTo (writer.BaseStream);
		}

		protected void WriteMultipartContent(StreamWriter writer, string value)
		{
			writer.Write (value);
			writer.Flush ();
		}

		/// <summary>
		/// sb is created lazily, so it stays null while no character needs encoding.
		/// </summary>
		protected void StringBuilderAppend(string s, ref StringBuilder sb)
		{
			if (sb == null) {
				sb = new StringBuilder (s);
			} else {
				sb.Append (s);
			}
		}

		protected string EncodeHeaderString(string input)
		{
			StringBuilder sb = null;
			for (int i = 0; i < input.Length; i++) {
				char c = input [i];
				// Control characters other than tab, and also DEL and the quote, are written as "%xx"
				// (0x0A gives "%0a"); the first one also takes the characters before it.
				if (((c < ' ') && (c != 9)) || (c == 127) || (c == '"')) {
					StringBuilderAppend ((sb == null ? input.Substring (0, i) : "") + String.Format ("%{0:x2}", (int)c), ref sb);
				} else if (sb != null) {
					sb.Append (c);
				}
			}
			// An input with nothing to escape is returned unchanged.
			if (sb != null) {
				return sb.ToString ();
			} else {
				return input;
			}
		}
	}

	/// <summary>
	/// http form value.
	/// </summary>
	public class HttpFormValue : BaseHttpFormItem
	{
		public string Value{ get; set; }
		public HttpFormValue ()
		{}

		public HttpFormValue(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public override void MultipartWrite (StreamWriter writer)
		{
			WriteMultipartHeader (writer, Name);
			WriteMultipartContent (writer, Value);
		}

		public override string GetStringValue ()
		{
			return Value;
		}

		public override bool RequiresMultipartFormData
		{
			get{
				return false;
			}
		}
	}

	/// <summary>
	/// Http file.
	/// </summary>
	public class HttpFile : BaseHttpFormItem
	{
		public string ContentType{ get; set; }
		public string FileName{ get; set; }

		public HttpFile(string name, string filename, string contentType)
		{
			Name = name;
			FileName = filename;
			ContentType = contentType;
		}

		public override void MultipartWrite (StreamWriter writer)
		{
			WriteMultipartHeader (writer, Name, System.IO.Path.GetFileName(FileName), ContentType);
			// The file is read when the body is built, not when the item is added, so it has to
			// exist at that point.
			using (var fs = File.OpenRead(FileName)) {
				WriteMultipartContent (writer, fs);
			}
		}

		public override string GetStringValue ()
		{
			throw new Exception ("Can't retrieve string value for HttpFile");
		}

		public override bool RequiresMultipartFormData
		{
			get{
				return true;
			}
		}
	}
}
