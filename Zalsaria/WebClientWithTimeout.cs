/*
 * A WebClient whose requests fail after the given number of milliseconds, 2000 by default, both
 * when connecting and when reading the response.
 */
using System;
using System.Net;

namespace Zalsaria
{
	public class WebClientWithTimeout : WebClient
	{
		private int _timeout;

		public WebClientWithTimeout(int timeout = 2000)
		{
			_timeout = timeout;
		}

		protected override WebRequest GetWebRequest(Uri address)
		{
			var wr = (HttpWebRequest) base.GetWebRequest(address);
            if (wr != null)
            {
                wr.Timeout = _timeout;
                wr.ReadWriteTimeout = _timeout;
            }
            return wr;
		}
	}
}
