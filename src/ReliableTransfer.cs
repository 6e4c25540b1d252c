using System;
using System.IO;
using System.Net;

namespace AutoUpdateApp
{
    /// <summary>
    /// HTTP downloads under a TransferPolicy: a failed or short download is tried again up to the
    /// policy's count, and the last failure is thrown.
    /// </summary>
    internal static class ReliableTransfer
    {
        public static byte[] ReadManifest(string url, TransferLog log, TransferPolicy policy)
        {
            using (var body = new MemoryStream())
            {
                Download(url, body, null, log, policy);
                return body.ToArray();
            }
        }

        /// <summary>
        /// Writes the body at url into target, which is emptied before each try. Where the server
        /// sends a Content-Length, a body of another length counts as a failed try.
        /// </summary>
        public static void Download(string url, Stream target, DownloadProgress progress, TransferLog log, TransferPolicy policy)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    target.SetLength(0);
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = policy.ConnectTimeout;
                    request.ReadWriteTimeout = policy.ReadTimeout;
                    request.UserAgent = "AutoUpdate/1.0";
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var body = response.GetResponseStream())
                    {
                        long length = response.ContentLength, got = 0;
                        var buffer = new byte[81920];
                        int n;
                        while ((n = body.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            target.Write(buffer, 0, n);
                            got += n;
                            if (progress != null) progress(got, length);
                        }
                        if (length >= 0 && got != length) throw new IOException("Tải thiếu dữ liệu: nhận " + got + "/" + length + " byte.");
                    }
                    return;
                }
                catch (Exception ex) when (ex is WebException || ex is IOException)
                {
                    if (attempt >= policy.Tries) throw new IOException("Không tải được " + url + " sau " + attempt + " lần: " + ex.Message, ex);
                    log("Mạng gián đoạn: " + ex.Message);
                }
            }
        }
    }
}
