/*
 * Sends one HTTP request with fixed headers and returns the response body as text. Any failure is
 * logged and swallowed, so callers get an empty string instead of an exception.
 */
using log4net;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace valranix.Services
{
    public class HttpService
    {
        private static readonly ILog log = LogManager.GetLogger
             (MethodBase.GetCurrentMethod().DeclaringType);

        public static String Request(String URL, String method, String postData)
        {
            String responseText = "";
            HttpWebResponse response = null;
            try
            {
                // A new container per call keeps cookies set during redirects within this request
                // but shares none across calls.
                CookieContainer cookieContainer = new CookieContainer();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
                request.CookieContainer = cookieContainer;
                request.Method = method;
                request.AllowAutoRedirect = true;
                request.UserAgent = "Apache-HttpClient/4.1.1 (java 1.5)";
                request.Accept ="application/vnd.api.aliyun.v1+json";
                // 60000 ms, so GetRequestStream and GetResponse each wait at most sixty seconds.
                request.Timeout = 60000;//设置超时，时间自己看着办。 
                // Any method other than exactly "GET" (case-sensitive) sends postData as a form
                // body. ASCII encoding turns non-ASCII characters into '?', and a null postData
                // makes GetBytes throw into the catch.
                if (!request.Method.Equals("GET"))
                {
                    request.ContentType ="application/x-www-form-urlencoded" ;
                    // 指定数据
                    byte[] body = Encoding.ASCII.GetBytes(postData);
                    // Must be set before GetRequestStream opens the body stream.
                    request.ContentLength = body.Length;
                    // 写入数据
                    Stream reqStream = request.GetRequestStream();
                    reqStream.Write(body, 0, body.Length);
                    reqStream.Close();
                }
               
                response = (HttpWebResponse)request.GetResponse();
                // Only 200 yields a body, while codes such as 204 return an empty string. Error
                // codes make GetResponse throw a WebException, which the catch logs.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Stream responseStream = response.GetResponseStream();
                    StreamReader reader = new StreamReader(responseStream);
                    responseText = reader.ReadToEnd();
                }

                response.Close();
                response.Dispose();
            }
            catch (System.Exception e)
            { 
                log.Error("Error : " + URL + ",method:" + method + ", Error : " + e.Message + e.StackTrace);
                if (response != null)
                {
                    response.Close();
                    response.Dispose();
                }

            }
            return responseText;
        }
    }
}
