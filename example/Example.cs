/*
 * Runs one Common call from the command line inside a hosted ASP.NET application domain and prints
 * the string it returns. Main works out the application root, creates the host and calls Run
 * through the cross-domain proxy. Run gives the thread a request context, then chooses the Common
 * call from the first argument.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace peltetro.com
{
    // An ASP.NET application rooted at this folder (bin/ holds this program and Common.dll) that runs one call of Common
    public class Example : MarshalByRefObject
    {
        public static void Main(string[] args)
        {
            // BaseDirectory ends in the bin folder plus a slash, so trimming the slash and taking
            // the directory gives its parent: "/app/bin/" becomes "/app".
            string root = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            // The host object lives in a new application domain, so Run executes there through a
            // proxy, which is why the class derives from MarshalByRefObject.
            Example host = (Example)ApplicationHost.CreateApplicationHost(typeof(Example), "/", root);
            Console.WriteLine(host.Run(args));
        }

        public string Run(string[] args)
        {
            // A dummy request writing to TextWriter.Null, so HttpContext.Current is not null
            // during the call.
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", TextWriter.Null));
            bool baidu = args.Length > 1 && args[1].IndexOf("pan.baidu.com") > -1;
            // With fewer than two arguments this switches on "" and falls through to the usage
            // text; tq and jx also read a third argument.
            switch (args.Length > 1 ? args[0] : "")
            {
                case "tq":
                    return baidu ? Common.Baidu_Tq(args[1], args[2], new Config()) : Common.Wei_pan(args[1], args[2], new Config());
                case "jx":
                    return baidu ? Common.Jx_baidu_pan(args[1], args[2]) : Common.Jx_Wei_pan(args[1], args[2]);
                case "down":
                    return Common.Pan_filedown(args[1]);
                case "file":
                    return Common.File_down(args[1], Common.getKzm(args[1]), new Config());
            }
            return "Example.exe tq LINK EXT | jx LINK EXT | down SHORTLINK | file LINK";
        }
    }
}
