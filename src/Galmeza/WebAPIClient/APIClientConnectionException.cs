/*
 * Signals that there is no network connection or that no site root URL was set.
 */
using System;

namespace Galmeza.WebAPIClient
{
	public class APIClientConnectionException : Exception
	{
		public APIClientConnectionException (string message) : base(message){}
	}
}
