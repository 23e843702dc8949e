/*
 * Builds the binding for clients created from a URL. Cookies are off, open and send time out after
 * one minute and receive after ten, the buffer is 65536 bytes, and reader quotas allow depth 32
 * and 8192-character strings.
 */
using System;
using System.ServiceModel;

namespace Evmeria.Lornelin.Service.Logging
{
  internal static class WCFConfig
  {
    public static BasicHttpBinding CreateBasicHttpBinding()
    {
      BasicHttpBinding c = new BasicHttpBinding();
      c.AllowCookies = false;
      c.ReceiveTimeout = new TimeSpan(0, 10, 0);
      c.OpenTimeout = new TimeSpan(0, 1, 0);
      c.SendTimeout = new TimeSpan(0, 1, 0);
      c.MaxBufferSize = 65536;
      c.MaxBufferPoolSize = 534288L;
      c.HostNameComparisonMode = HostNameComparisonMode.StrongWildcard;
      c.ReaderQuotas.MaxDepth = 32;
      c.ReaderQuotas.MaxStringContentLength = 8192;
      return c;
    }
  }
}
