namespace Galmeza.WebAPIClient
{
	/// <summary>
	/// The Content-Transfer-Encoding written into a multipart part header; Unknown leaves it out.
	/// </summary>
	public enum MimeTransferEncoding
	{
		Unknown,
		Binary,
		Base64,
		QuotedPrintable,
		SevenBit,
		EightBit
	}
}
