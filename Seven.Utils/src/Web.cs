/*
 * Downloads a file through a temporary copy so a failed download leaves any existing file in
 * place, and reads a URL's response as text. The download switches to TLS 1.2 for https addresses
 * and returns false instead of throwing.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Authentication;

namespace Seven.Utils
{
    public static class Web
    {
        public const SecurityProtocolType Tls12 = SecurityProtocolType.Tls12;
        public const SslProtocols _Tls12 = SslProtocols.Tls12;

        public static bool DownloadWithStatus(string uriWhereLoad, string fileNameToSave, int timeout = 100) {
            MyWebClient? client = null; 
            try {
                client = new MyWebClient() { Timeout = timeout };
                // Важная проверка защищеного ссл соединения
                if (uriWhereLoad.IndexOf("https://") == 0)
                {                    
                    // This replaces the whole protocol set with TLS 1.2 alone, so later requests
                    // in the process use only it.
                    ServicePointManager.SecurityProtocol = Tls12;
                }
                client.DownloadFile(uriWhereLoad, fileNameToSave + ".tmp");
                // Старый файл удаляем, если обновился

                File.Delete(fileNameToSave);
                // Новый переименовываем обратно из tmp
                File.Move(fileNameToSave + ".tmp", fileNameToSave);
                return true;
            } catch {
                // Network, timeout and file errors all end here; a partly written .tmp may remain.
                return false;
            }
            finally {
                client?.Dispose();
            }
        }

        private static string GetFromWeb(string url)
        {
            WebRequest request = WebRequest.Create(url);
            request.Method = "GET";
 
            using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream())) {
               return reader.ReadToEnd();
            }
        }
    }
}
