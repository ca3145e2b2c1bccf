/*
 * Builds a multipart/form-data body in memory and sends it in one POST, handing the response back
 * to the caller. A FileParameters value becomes a file part, named by its FileName or the key and
 * typed application/octet-stream when it gives none. Any other value is written as its text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using galbeVex;

namespace epsSender
{
    /// <summary>
    /// POSTs a dictionary as multipart/form-data: a FileParameters value becomes a file part, any
    /// other value a plain field.
    /// </summary>
    public static class FormUpload
    {
        public static WebResponse MultipartFormDataPost(string postUrl, string formDataName, Dictionary<string, object> postParameters)
        {
            // The GUID makes the boundary unlikely to occur inside the data. Each part opens with
            // "--" plus the boundary, and the body ends with the boundary followed by "--".
            string boundary = "----" + formDataName + Guid.NewGuid().ToString("N");
            Encoding encoding = Encoding.UTF8;
            var body = new MemoryStream();
            foreach (var param in postParameters)
            {
                var file = param.Value as FileParameters;
                string header = file != null
                    ? string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n",
                        boundary, param.Key, file.FileName ?? param.Key, file.ContentType ?? "application/octet-stream")
                    : string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}", boundary, param.Key, param.Value);
                byte[] bytes = encoding.GetBytes(header);
                body.Write(bytes, 0, bytes.Length);
                if (file != null)
                    body.Write(file.File, 0, file.File.Length);
                // The CRLF closes each part so that the next boundary starts on a new line.
                body.Write(encoding.GetBytes("\r\n"), 0, 2);
            }
            byte[] footer = encoding.GetBytes("--" + boundary + "--\r\n");
            body.Write(footer, 0, footer.Length);

            var request = (HttpWebRequest)WebRequest.Create(postUrl);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.ContentLength = body.Length;
            using (Stream requestStream = request.GetRequestStream())
                body.WriteTo(requestStream);
            // An error status comes out as a WebException from GetResponse, not as a returned
            // response.
            return request.GetResponse();
        }
    }
}
