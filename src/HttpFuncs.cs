/*
 * Sends the program's outbound HTTP requests and provides matching URL encode and decode helpers.
 * Requests include form-encoded POSTs, file downloads to disk with a running kilobyte count and
 * cancellation, multipart file uploads, and JSON calls whose reply comes back as text or as an
 * object of a type the caller chooses. Most methods build a new HttpWebRequest per call;
 * HttpUpload and HttpPostAsync share one static HttpClient instead. The download methods and
 * Upload_Request copy data in fixed-size chunks and write progress into a ref parameter after each
 * chunk. Failures are either logged and turned into a RespMsg, bool or int result, or left to
 * propagate to the caller, depending on the method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using PelteTor.Logger;
using PelteTor.DataDef;
using Newtonsoft.Json;

namespace PelteTor.Common
{
    public class HttpFuncs
    {
        /// <summary>
        /// Shared by HttpUpload and HttpPostAsync for the life of the process; it has no base
        /// address or default headers set, so every call passes a full URL.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        #region 编码相关
        public static string UrlEncode(string str)
        {
            // WebUtility.UrlEncode writes spaces as '+', so they are rewritten as %20. A literal
            // '+' is already encoded as %2B and is not touched, so "a b+c" becomes "a%20b%2Bc".
            return WebUtility.UrlEncode(str).Replace("+", "%20");
        }
        /// <summary>
        /// 同时除去了% %2B +
        /// 因此，建议必须将url进行encode后再decode，传输过程中消除2次解码的风险
        /// </summary>
        public static string UrlDecode(string str)
        {
            // Each '+' is turned into %2b before decoding so that it comes back as a plus sign and
            // not as a space. This pairs with UrlEncode: both "a%20b%2Bc" and "a b+c" decode to "a
            // b+c".
            return WebUtility.UrlDecode(str.Replace("+", "%2b"));
        }
        #endregion

        #region HTTP模块
        /// <summary>  
        /// HTTP-POST全量返回流  
        /// 返回HttpWebResponse自行创建StreamReader读取流  
        /// </summary>  
        public static HttpWebResponse CreatePostHttpResponse(string url, IDictionary<string, string> parameters)
        {
            // The response is returned undisposed, so the caller owns it. A non-success status
            // surfaces as a WebException from GetResponse, not as a returned response.
            var request = WebRequest.Create(url) as HttpWebRequest;
            request.Timeout = 5000;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // With null or empty parameters, no body is written.
            if (parameters != null && parameters.Count != 0)
            {
                //如果需要POST数据  
                StringBuilder paras = new StringBuilder();
                bool isfirst = true;
                // Pairs are joined in dictionary enumeration order as key=value with '&' between
                // them and no URL encoding, so {a:1, b:x} gives "a=1&b=x". Values containing '&',
                // '=' or spaces must be encoded by the caller.
                foreach (var key in parameters.Keys)
                {
                    if (!isfirst)
                    {
                        paras.AppendFormat("&{0}={1}", key, parameters[key]);
                    }
                    else
                    {
                        paras.AppendFormat("{0}={1}", key, parameters[key]);
                        isfirst = false;
                    }
                }
                // The request stream must be written and closed before GetResponse is called,
                // which is why the body is sent here.
                var data = Encoding.UTF8.GetBytes(paras.ToString());
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            return request.GetResponse() as HttpWebResponse;
        }

        /// <summary>
        /// Reads the whole body as UTF-8 whatever charset the server declares, then disposes the
        /// response stream.
        /// </summary>
        public static string GetResponseString(HttpWebResponse webresponse)
        {
            using (Stream s = webresponse.GetResponseStream())
            {
                StreamReader reader = new StreamReader(s, Encoding.UTF8);
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Saves url to fileName, creating the folder if needed and replacing any existing file.
        /// Result is true only when the stream was read to its end. Errors from the request and the
        /// copy are caught, logged and put into Info, but errors while creating the folder
        /// propagate.
        /// </summary>
        public static RespMsg HttpDownload(string url, string fileName, ref int size_kb, System.Threading.CancellationToken cts)
        {
            RespMsg msg = new RespMsg();
            string path = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            try
            {
                //创建WebRequest对象  
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                //获取Http响应  
                using HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                //获取响应流  
                using Stream responsestream = response.GetResponseStream();

                byte[] bArr = new byte[1024];
                // The first chunk is read before the old file is deleted, so a request that fails
                // outright leaves an existing file in place.
                int readSize = responsestream.Read(bArr, 0, bArr.Length);
                int totalSize = 0;
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                    Log.Info("删除文件" + fileName);
                }
                // Sleeps in 30 ms steps, at most 10 times (about 300 ms), while the deleted file
                // is still listed. Once it is gone, the remaining passes do nothing.
                for (int i = 0; i < 10; i++)
                {
                    if (File.Exists(fileName))
                    {
                        System.Threading.Thread.Sleep(30);
                    }
                }
                using FileStream fileobj = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);// 本地创建一流（写）  
                // Each pass writes the chunk already in the buffer and then reads the next one.
                // Cancellation is checked once per 1024-byte chunk, and a chunk read after
                // cancellation is not written, which leaves a partial file.
                while (readSize > 0 && !cts.IsCancellationRequested)  //下载过程中，取消下载
                {
                    fileobj.Write(bArr, 0, readSize);
                    totalSize += readSize;
                    readSize = responsestream.Read(bArr, 0, bArr.Length);
                    // Whole kilobytes only, so 1500 bytes reports 1. Because size_kb is a ref, a
                    // caller that passes a field can watch it from another thread while the copy
                    // runs.
                    size_kb = totalSize / 1024;
                }
                fileobj.Close();
                responsestream.Close();
                // A final read of 0 means end of stream; a cancelled copy leaves a positive size
                // here and reports false.
                msg.Result = readSize == 0;
            }
            catch (Exception e)
            {
                msg.Info = e.Message + e.InnerException?.ToString() + e.StackTrace;
                Log.Error(e);
            }
            return msg;
        }
        /// <summary>
        /// Sends the whole file as one multipart part named "fileName", with desfile as its file
        /// name. A 200 reply body is parsed as the returned RespMsg; any other status gives a new
        /// RespMsg whose Info holds the URL and the status. Read and network errors are not caught
        /// and fault the returned task.
        /// </summary>
        public static async Task<RespMsg> HttpUpload(string url, string srcfile, string desfile)
        {
            RespMsg msg = new RespMsg();

            // The entire file is loaded into memory before sending, so memory use grows with file
            // size.
            byte[] filebyte = File.ReadAllBytes(new FileInfo(srcfile).FullName);
            MultipartFormDataContent multContent = new MultipartFormDataContent();
            ByteArrayContent byteArray = new ByteArrayContent(filebyte);
            byteArray.Headers.Add("Content-Type", "application/octet-stream");
            multContent.Add(byteArray, "fileName", desfile);
            using var response = await client.PostAsync(url, multContent);
            // Only exactly 200 counts as success; other 2xx codes, such as 201, take the error
            // branch.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                string result = await response.Content.ReadAsStringAsync();
                msg = JsonConvert.DeserializeObject<RespMsg>(result);
            }
            else
            {
                msg.Info = url + " Error:" + response.StatusCode.ToString();
                Log.Error(msg.Info);
            }

            return msg;
        }
        /// <summary>
        /// Form-POSTs parameters and streams the reply into fileName, with up to 3 attempts. Each
        /// attempt deletes the file and starts again, so partial data from a failed attempt is
        /// discarded. Unlike HttpDownload, it does not create the target folder.
        /// </summary>
        public static bool HttpDownloadWithParam(string url, string fileName, IDictionary<string, string> parameters, ref int size_kb, System.Threading.CancellationToken cts)
        {
            bool result = false;
            for (int i = 0; i < 3; i++)
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                // The file is opened outside the try, so an error here leaves the method instead
                // of using up an attempt. The file exists, possibly empty, even when every attempt
                // fails.
                FileStream fileobj = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                Stream responsestream = null;
                try
                {
                    var request = WebRequest.Create(url) as HttpWebRequest;
                    request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                    if (parameters != null && parameters.Count != 0)
                    {
                        //如果需要POST数据  
                        StringBuilder paras = new StringBuilder();
                        bool isfirst = true;
                        foreach (var key in parameters.Keys)
                        {
                            if (!isfirst)
                            {
                                paras.AppendFormat("&{0}={1}", key, parameters[key]);
                            }
                            else
                            {
                                paras.AppendFormat("{0}={1}", key, parameters[key]);
                                isfirst = false;
                            }
                        }
                        var data = Encoding.UTF8.GetBytes(paras.ToString());
                        using (var reqStream = request.GetRequestStream())
                        {
                            reqStream.Write(data, 0, data.Length);
                        }
                    }

                    // A non-success status throws here and counts as a failed attempt.
                    HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                    responsestream = response.GetResponseStream();

                    byte[] bArr = new byte[1024];
                    int readSize = responsestream.Read(bArr, 0, bArr.Length);
                    int totalSize = 0;

                    while (readSize > 0 && !cts.IsCancellationRequested)  //下载过程中，取消下载
                    {
                        fileobj.Write(bArr, 0, readSize);
                        totalSize += readSize;
                        readSize = responsestream.Read(bArr, 0, bArr.Length);
                        size_kb = totalSize / 1024;
                    }
                    responsestream.Close();
                    result = readSize == 0;
                    // The loop stops after the first attempt that finishes without throwing, even
                    // a cancelled one, so cancellation returns false without retrying.
                    break;
                }
                catch (Exception e)
                {
                    Log.Error(e.Message + e.InnerException?.ToString() + e.StackTrace);
                    // When the exception message carries "(500)", the next attempt waits 3
                    // seconds; other failures retry at once.
                    if (e.Message.Contains("(500)"))
                    {
                        System.Threading.Thread.Sleep(3000);
                    }
                }
                finally
                {
                    // Closing on every attempt releases the file so the next attempt can delete
                    // it.
                    if (fileobj != null)
                    {
                        fileobj.Close();
                    }
                    if (responsestream != null)
                    {
                        responsestream.Close();
                    }
                }
                // Reached only after a failed attempt, because a break in the try leaves the loop
                // as soon as finally has run.
                Log.Info(string.Format("[SYS] try to download {0} for {1} times", fileName, i + 1));
            }
            return result;
        }
        /// <summary>
        /// http文件上传（支持自定义参数）
        /// </summary>
        public static int Upload_Request(string address, string fileNamePath, string saveName, ref int progressBar, string DX = "", string reqWord = "successfully")
        {
            // Becomes 1 only if some line of the server's reply contains reqWord. It stays 0 on
            // any caught failure.
            int ret = 0;
            // A missing or locked file throws out of the method here; once the file is open,
            // finally closes it.
            FileStream fileStream = new FileStream(fileNamePath, FileMode.Open, FileAccess.Read);
            BinaryReader r = new BinaryReader(fileStream);

            // The boundary is the current tick count in lowercase hex, so it differs between
            // calls.
            string strBoundary = "----------" + DateTime.Now.Ticks.ToString("x");//分隔符
            byte[] endBoundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + strBoundary + "--\r\n");

            //请求头部信息 
            StringBuilder sb = new StringBuilder();
            // The devid form field is sent only when DX is non-empty, and it comes before the file
            // part.
            if (!string.IsNullOrEmpty(DX))
            {
                sb.Append("--" + strBoundary + "\r\n");
                sb.Append("Content-Disposition: form-data; name=\"devid\" \r\n\r\n");
                sb.Append(DX + "\r\n");
            }
            sb.Append("--" + strBoundary + "\r\n");
            sb.Append("Content-Disposition: form-data; name=\"upfile\"; ");
            sb.Append("filename=\"" + saveName + "\";\r\n");
            sb.Append("Content-Type:application/octet-stream \r\n\r\n");
            string strPostHeader = sb.ToString();
            byte[] postHeaderBytes = Encoding.UTF8.GetBytes(strPostHeader);

            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(new Uri(address));
            request.Method = "POST";
            // With write buffering off, the body is streamed directly, so ContentLength must be
            // set beforehand and must equal the bytes actually written.
            request.AllowWriteStreamBuffering = false;
            // 300000 ms gives the whole upload five minutes.
            request.Timeout = 300000;
            request.ContentType = "multipart/form-data; boundary=" + strBoundary;
            // Header plus file plus closing boundary: for example, 200 + 10,000 + 50 = 10,250
            // bytes.
            long length = fileStream.Length + postHeaderBytes.Length + endBoundaryBytes.Length;//需要上传的文件总长度  
            request.ContentLength = length;

            //每次上传4k  
            try
            {
                progressBar = 0;
                int bufferLength = 4096;
                byte[] buffer = new byte[bufferLength];
                long filesize = 0;
                int size = r.Read(buffer, 0, bufferLength);
                using (Stream postStream = request.GetRequestStream())
                {
                    //发送请求头部信息  
                    postStream.Write(postHeaderBytes, 0, postHeaderBytes.Length);
                    while (size > 0)
                    {
                        postStream.Write(buffer, 0, size);
                        filesize += size;
                        // Percent of the whole body counting file bytes only, so with the 10,250
                        // example the last chunk gives 10,000*100/10,250 = 97.
                        progressBar = (int)(filesize * 100 / length);
                        // A short pause after each 4 KB chunk slows the upload.
                        System.Threading.Thread.Sleep(1);
                        size = r.Read(buffer, 0, bufferLength);
                    }
                    //添加尾部的分隔符  
                    postStream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
                    postStream.Close();
                }
                using WebResponse response = request.GetResponse();
                using Stream s = response.GetResponseStream();
                using StreamReader sr = new StreamReader(s);
                // Every line of the reply is read and logged; it does not stop at the first match.
                String val = sr.ReadLine();
                while (val != null)
                {
                    if (val.Contains(reqWord))
                    {
                        ret = 1;
                    }
                    Log.Info(val);
                    val = sr.ReadLine();
                }
                s.Close();
                sr.Close();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                ret = 0;
            }
            finally
            {
                fileStream.Close();
                r.Close();
            }

            return ret;
        }
        /// <summary>
        /// Http POST方法
        /// </summary>
        public static async Task<T> HttpPostAsync<T>(string url, string jsonstr)
        {
            // A null or empty jsonstr is serialized by PostAsJsonAsync itself, so the body is the
            // JSON null or "" literal and not an empty body. The status code is never checked;
            // whatever body comes back is used.
            string result;
            //发起函数调用
            if (string.IsNullOrEmpty(jsonstr))
            {
                result = await (await client.PostAsJsonAsync(url, jsonstr))
                    .Content.ReadAsStringAsync();
            }
            else
            {
                var jsonContent = new StringContent(jsonstr, Encoding.UTF8, "application/json");
                result = await (await client.PostAsync(url, jsonContent))
                    .Content.ReadAsStringAsync();
            }

            // For string, the raw body is returned unparsed. The cast through object is needed
            // because string cannot be cast directly to an open T.
            if (typeof(T) == typeof(string))
            {
                return (T)(object)result;
            }
            return JsonConvert.DeserializeObject<T>(result);
        }
        /// <summary>
        /// The verb is upper-cased, so "post" becomes POST. The reply is read as UTF-8 with a
        /// 5-second timeout, and failures propagate.
        /// </summary>
        public static string HttpApi(string url, string jsonstr, string type)
        {
            string html;
            Encoding encoding = Encoding.UTF8;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 5 * 1000;
            req.Accept = "text/html,application/xhtml+xml,*/*";
            req.ContentType = "application/json";
            req.Method = type.ToUpper();
            // jsonstr is encoded before the verb is checked, so it must not be null, even for GET.
            byte[] postData = encoding.GetBytes(jsonstr);
            // GET sends no body; any other verb writes the JSON with an explicit Content-Length.
            if (req.Method != "GET")
            {
                req.ContentLength = postData.Length;
                using (Stream reqStream = req.GetRequestStream())
                {
                    reqStream.Write(postData, 0, postData.Length);
                }
            }
            HttpWebResponse res = (HttpWebResponse)req.GetResponse();
            using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
            {
                html = sr.ReadToEnd();
            }
            return html;
        }
        /// <summary>
        /// Same request as HttpApi; the text is returned as-is for string and otherwise parsed with
        /// Newtonsoft.Json.
        /// </summary>
        public static T HttpApi<T>(string url, string jsonstr, string type)
        {
            if (typeof(T) == typeof(string))
            {
                return (T)(object)HttpApi(url, jsonstr, type);
            }
            else
            {
                return JsonConvert.DeserializeObject<T>(HttpApi(url, jsonstr, type));
            }
        }
        #endregion HTTP模块

    }
}
