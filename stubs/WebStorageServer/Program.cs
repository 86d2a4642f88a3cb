// Stand-in for the Intel AMT web-storage endpoint that Intel.WebStorage (011) talks to.
// Keeps what is PUT under /amt-storage/ in memory: the first chunk starts with the
// <metadata>...</metadata> block of Headers, which is dropped; a PUT with ?append= adds to the file.
// GET answers a file's bytes or lists a directory, DELETE removes a file or a directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace WebStorageServer
{
    public class Program
    {
        private readonly Dictionary<string, byte[]> mFiles = new Dictionary<string, byte[]>();
        private readonly HttpListener mListener = new HttpListener();

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:16992/";
            new Program().Start(prefix);
            Console.WriteLine("web storage stand-in listening on " + prefix + "amt-storage/");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start(string prefix)
        {
            mListener.Prefixes.Add(prefix);
            mListener.Start();
            mListener.BeginGetContext(OnContext, null);
        }

        public void Stop()
        {
            mListener.Close();
        }

        private void OnContext(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = mListener.EndGetContext(ar);
                mListener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return;
            }
            HttpListenerResponse response = context.Response;
            byte[] answer = new byte[0];
            lock (mFiles)
            {
                answer = Handle(context.Request, response);
            }
            response.ContentLength64 = answer.Length;
            response.OutputStream.Write(answer, 0, answer.Length);
            response.Close();
        }

        /// <summary>
        /// Every request is answered without checking credentials, whereas Intel AMT asks for HTTP
        /// authentication before it serves anything.
        /// </summary>
        private byte[] Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (!path.StartsWith("/amt-storage"))
            {
                response.StatusCode = 404;
                return new byte[0];
            }
            string dirPrefix = path + "/";
            List<string> under = mFiles.Keys.Where(k => k.StartsWith(dirPrefix)).ToList();
            switch (request.HttpMethod)
            {
                case "PUT":
                    byte[] body;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        request.InputStream.CopyTo(ms);
                        body = ms.ToArray();
                    }
                    if (request.Url.Query.Contains("append="))
                    {
                        if (!mFiles.ContainsKey(path))
                        {
                            response.StatusCode = 404;
                            return new byte[0];
                        }
                        mFiles[path] = mFiles[path].Concat(body).ToArray();
                        return new byte[0];
                    }
                    string text = Encoding.UTF8.GetString(body);
                    int end = text.StartsWith("<metadata>") ? text.IndexOf("</metadata>") : -1;
                    int skip = end < 0 ? 0 : Encoding.UTF8.GetByteCount(text.Substring(0, end + "</metadata>".Length));
                    mFiles[path] = body.Skip(skip).ToArray();
                    return new byte[0];
                case "GET":
                    if (mFiles.ContainsKey(path))
                        return mFiles[path];
                    if (under.Count == 0 && path != "/amt-storage")
                        break;
                    StringBuilder sb = new StringBuilder("<content>");
                    foreach (string entry in under.Select(k => k.Substring(dirPrefix.Length).Split('/')).Select(p => p.Length > 1 ? "<dir>" + p[0] + "</dir>" : "<file>" + p[0] + "</file>").Distinct())
                        sb.Append(entry);
                    return Encoding.UTF8.GetBytes(sb.Append("</content>").ToString());
                case "DELETE":
                    if (mFiles.Remove(path))
                        return new byte[0];
                    if (under.Count == 0)
                        break;
                    under.ForEach(k => mFiles.Remove(k));
                    return new byte[0];
                default:
                    response.StatusCode = 405;
                    return new byte[0];
            }
            response.StatusCode = 404;
            return new byte[0];
        }
    }
}
