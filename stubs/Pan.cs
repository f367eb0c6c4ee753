// Stand-in for the Baidu pan and Vdisk servers (pan.baidu.com, d.pcs.baidu.com, www.vdisk.cn, sd.vdisk.cn),
// reached as an HTTP proxy on 127.0.0.1. Each file of the folder is one share: S_U.ext (Baidu pan) or ID.ext (Vdisk).
// Usage: Pan.exe FOLDER PORT
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace peltetro.com
{
    public class Pan
    {
        static readonly string[] Hosts = { "pan.baidu.com", "d.pcs.baidu.com", "www.vdisk.cn", "sd.vdisk.cn" };
        static readonly string[] Paths = { "/share/link", "/file", "/down/index/", "/" };

        public static void Main(string[] args)
        {
            Start(args[0], int.Parse(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(string folder, int port)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    try
                    {
                        Answer(folder, context);
                    }
                    catch (Exception)
                    {
                        context.Response.Abort();
                    }
                }
            }) { IsBackground = true }.Start();
        }

        static void Answer(string folder, HttpListenerContext context)
        {
            Uri u = new Uri(new Uri("http://" + context.Request.Headers["Host"]), context.Request.RawUrl);
            Func<string, string> q = n => Regex.Match(u.Query, "[?&]" + n + "=([^&]*)").Groups[1].Value;
            int i = Array.IndexOf(Hosts, u.Host);
            string name = Path.GetFileName(u.AbsolutePath);
            string key = i < 2 ? q("shareid") + "_" + q("uk") : Path.GetFileNameWithoutExtension(name);
            string file = Array.Find(Directory.GetFiles(folder), f => Path.GetFileNameWithoutExtension(f) == key);
            byte[] body;
            if (i < 0 || file == null || !u.AbsolutePath.StartsWith(Paths[i]) || i == 3 && Path.GetFileName(file) != name)
            {
                context.Response.StatusCode = 404;
                body = Encoding.UTF8.GetBytes("<html><body>404</body></html>");
            }
            else if (i % 2 == 0)
            {
                string link = i == 0 ? "http://d.pcs.baidu.com/file?shareid=" + q("shareid") + "&amp;uk=" + q("uk") : "http://sd.vdisk.cn/" + Path.GetFileName(file);
                body = Encoding.UTF8.GetBytes("<html><body><a href=\"" + link + "\">" + Path.GetFileName(file) + "</a></body></html>");
            }
            else
            {
                body = File.ReadAllBytes(file);
            }
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
