/*
 * Helper for the remote open API used by the sync jobs: it reads settings from the calling
 * assembly's .config file, obtains a gateway URL and an access token, and sends JSON requests.
 * GetToken and GetSELECTURL each begin with the same gateway-address lookup for the tenant in
 * connection string ZH; GetToken then signs its app key and a millisecond timestamp with
 * HMAC-SHA256 and exchanges them for a token. HttpPost sends a UTF-8 JSON body and turns an HTTP
 * error response into an exception carrying the response text. Both lookups return an empty string
 * when the service answers with a code other than 00000.
 */
using log4net.Repository.Hierarchy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz.Impl.Triggers;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Security;

namespace BrilaTro.FromERP.YS
{
    public class YSHepler
    {

        /// <summary>
        /// Serializable pair of a page object and a path.
        /// </summary>
        public class Date
        {
            public page page { get; set; }
            public string path { get; set; }
        }

        /// <summary>
        /// Page number and page size carried by Date.
        /// </summary>
        public class page
        {
            public int pageIndex { get; set; }
            public int pageSize { get; set; }
        }

  
        /// <summary>
        /// Sends a GET with no body to url through GetInfo; parameters and token play no part in
        /// the request.
        /// </summary>
        public static string PostByTokenGet(string url, Dictionary<string, string> parameters, string token)
        {
            return GetInfo("", url, token);

        }
        public static string GetInfo(string postData, string Url, string token)
        {
            try
            {
                byte[] data = System.Text.Encoding.UTF8.GetBytes(postData);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
                request.Method = "Get";
                request.ContentType = "application/json;charset=UTF-8";
                // postData is empty for each call from PostByTokenGet, so the length is 0.
                request.ContentLength = data.Length;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a new Exception holding only the original message, so
                // the stack trace and any response body are not kept.
                throw new Exception(ex.Message);
            }
        }
        public class ORG
        {
            public bool includeDisabled { get; set; }
            public string[] code { get; set; }
        }
        /// <summary>
        /// Milliseconds from the Unix epoch (converted to local time) to time. Ticks are 100 ns, so
        /// dividing by 10000 gives ms; e.g. one second after the epoch is 10,000,000 ticks and
        /// returns 1000. With a local DateTime.Now this is the current Unix time in ms, used as the
        /// signing timestamp.
        /// </summary>
        public static long ConvertDateTimeInt(DateTime time)
        {
            DateTime dt1970 = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            long second = 10000;
            return (time.Ticks - dt1970.Ticks) / second;
        }

        /// <summary>
        /// Reads a connection string entry, not an appSetting; a missing name throws a
        /// NullReferenceException. ZH is sent as the tenant id, and AppKey and AppSecret are used
        /// for signing.
        /// </summary>
        public static string GetConfigString(string name)
        {
            try
            {
                return GetConfig().ConnectionStrings.ConnectionStrings[name].ConnectionString.ToString();
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// appSettings YSURL, the open API's address; https://api.diwork.com when it is absent.
        /// </summary>
        public static string YSAddress()
        {
            return GetConfig().AppSettings.Settings["YSURL"]?.Value ?? "https://api.diwork.com";
        }
        public static string GetToken()
        {
            string strToken = "";
            try
            {
                // First call: the tenant's gateway and token URLs.
                string UrlA = YSAddress() + "/open-auth/dataCenter/getGatewayAddress?tenantId=" + GetConfigString("ZH");
                Dictionary<string, string> dicparA = new Dictionary<string, string>();
                string strResult = PostByTokenGet(UrlA, dicparA, "");
                Newtonsoft.Json.Linq.JObject authConfig = new JObject();
                authConfig = Newtonsoft.Json.Linq.JObject.Parse(strResult);
                if (authConfig["code"].ToString() == "00000")
                {
                    // The same value must go into both the signature and the query string, so it
                    // is computed once.
                    var time = ConvertDateTimeInt(DateTime.Now).ToString();
                    // The signed text is appKey, the key, timestamp and the time joined with no
                    // separators, keyed with AppSecret.
                    var singstr = Sign("appKey" + GetConfigString("AppKey") + "timestamp" + time, GetConfigString("AppSecret") ?? "");
                    // Sign already URI-escapes the signature, so it goes into the query string as
                    // is.
                    string Urltoken = authConfig["data"]["tokenUrl"]?.ToString() + "/open-auth/selfAppAuth/getAccessToken?appKey=" + GetConfigString("AppKey") + "&timestamp=" + time + "&signature=" + singstr;
                    dicparA = new Dictionary<string, string>();
                    authConfig = Newtonsoft.Json.Linq.JObject.Parse(PostByTokenGet(Urltoken, dicparA, ""));
                    if (authConfig["code"].ToString() == "00000")
                    {
                        strToken = authConfig["data"]["access_token"].ToString();
                    }
                }
                return strToken;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Repeats the gateway lookup and returns gatewayUrl, the base the jobs append API paths
        /// to; since the jobs call both methods, each plant costs three GETs before any data
        /// request.
        /// </summary>
        public static string GetSELECTURL()
        {
            string strToken = "";
            try
            {
                string UrlA = YSAddress() + "/open-auth/dataCenter/getGatewayAddress?tenantId=" + GetConfigString("ZH");
                Dictionary<string, string> dicparA = new Dictionary<string, string>();
                string strResult = PostByTokenGet(UrlA, dicparA, "");
                Newtonsoft.Json.Linq.JObject authConfig = new JObject();
                authConfig = Newtonsoft.Json.Linq.JObject.Parse(strResult);
                if (authConfig["code"].ToString() == "00000")
                {
                    strToken = authConfig["data"]["gatewayUrl"].ToString();
                }
                return strToken;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// token is not added to the request; the jobs put access_token in the url instead.
        /// </summary>
        public static string HttpPost(string url, string body, string token = "", string MethodType = "POST")
        {

            try
            {
                Encoding encoding = Encoding.UTF8;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                request.Method = MethodType;



                request.Accept = "application/json, text/javascript, */*";

                request.ContentType = "application/json; charset=utf-8";

                byte[] buffer = encoding.GetBytes(body);

                // Byte count, not character count: a character outside ASCII takes two to four
                // bytes in UTF-8.
                request.ContentLength = buffer.Length;

                // Writes the body before GetResponse sends the request.
                request.GetRequestStream().Write(buffer, 0, buffer.Length);

                using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream(), encoding))

                {

                    return reader.ReadToEnd();

                }
            }
            catch (WebException ex)
            {
                // Response is null when no HTTP answer arrived, e.g. a DNS failure or timeout;
                // then the original WebException is rethrown.
                HttpWebResponse response = (HttpWebResponse)ex.Response;
                if (response == null)
                    throw;
                StringBuilder sb = new StringBuilder();
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    sb.Append(sr.ReadToEnd());
                // An HTTP error status becomes an Exception whose message is the response body,
                // which the jobs then log.
                throw new Exception(sb.ToString()); ;


            }

        }

        /// <summary>
        /// Opens the calling assembly's path plus .config on every call; a missing file raises
        /// FileNotFoundException naming the path.
        /// </summary>
        public static Configuration GetConfig()
        {
            Assembly _asm = System.Reflection.Assembly.GetCallingAssembly();
            string cfgFileName = string.Format("{0}.config", _asm.Location);
            if (!File.Exists(cfgFileName))
                throw new System.IO.FileNotFoundException(cfgFileName + "路径下的文件未找到！");
            try
            {
                ExeConfigurationFileMap configFile = new ExeConfigurationFileMap { ExeConfigFilename = cfgFileName };
                return System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(configFile, ConfigurationUserLevel.None);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// HMAC-SHA256 of str under secret, Base64-encoded and then URI-escaped so +, / and =
        /// survive in a query string.
        /// </summary>
        public static string Sign(string str, string secret)
        {
            var key = Encoding.UTF8.GetBytes(secret);
            var data = Encoding.UTF8.GetBytes(str);
            using (var hmac = new HMACSHA256(key))
            {
                return UrlEncodeBase64(hmac.ComputeHash(data));
            }
        }
        /// <summary>
        /// Same HMAC as Sign but returns plain Base64 without escaping; the data comes first and
        /// the key second.
        /// </summary>
        public static string HmacSHA256(string set, string key)
        {
            var encoding = new UTF8Encoding();
            string hash = string.Empty;
            using (HMACSHA256 hmacSha256 = new HMACSHA256(encoding.GetBytes(key)))
            {
                hash = Convert.ToBase64String(hmacSha256.ComputeHash(encoding.GetBytes(set)));
            }
            return hash;
        }
        private static string UrlEncodeBase64(byte[] data)
        {
            var urlEncodeBase64 = Uri.EscapeDataString(Convert.ToBase64String(data));
            return urlEncodeBase64;
        }

        /// <summary>
        /// base64编码
        /// </summary>
        public static string EncodeBase64(string code_type, string code)
        {
            string encode = "";
            // code_type is an encoding name for Encoding.GetEncoding, which sits outside the try,
            // so an unknown name throws; the catch covers only the Base64 step and returns the
            // input unchanged there.
            byte[] bytes = System.Text.Encoding.GetEncoding(code_type).GetBytes(code);
            try
            {
                encode = Convert.ToBase64String(bytes);
            }
            catch
            {
                encode = code;
            }
            return encode;
        }




    }
}
