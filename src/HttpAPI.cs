using System;
using System.IO;
using System.Net;

namespace Server
{
    public static class HttpAPI
    {
        /// <summary> An HTTP GET of the url; the body, or empty on failure </summary>
        public static string Get_command(string url)
        {
            return Get_command_ross(url, null);
        }

        /// <summary> An HTTP GET of url?query; the body, or empty on failure </summary>
        public static string Get_command_ross(string url, string query, int? timeout = null)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(query == null ? url : url + "?" + query);
                if (timeout != null)
                    request.Timeout = timeout.Value;
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (Exception e)
            {
                Manager.Catch_exception(e, "HttpAPI.Get_command_ross " + url);
                return string.Empty;
            }
        }
    }
}
