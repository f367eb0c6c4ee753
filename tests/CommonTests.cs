/*
 * Integration tests for Common that run against the Pan stub in the same process. The static
 * constructor writes one random 3000-byte payload as a Baidu share (123_456.rar) and a Vdisk share
 * (789.zip). It starts the stub on a free loopback port and points the default web proxy at it, so
 * Common's requests to the real host names reach the stub. Each test then checks the returned
 * names, links or messages, or compares saved files byte for byte with the payload.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web;
using System.Web.Hosting;
using Xunit;

namespace peltetro.com
{
    public class CommonTests
    {
        /// <summary>
        /// A new folder name for each run, so files saved by earlier runs cannot satisfy the
        /// assertions.
        /// </summary>
        static readonly string App = Path.Combine(Path.GetTempPath(), "peltetro" + Guid.NewGuid().ToString("N"));
        static readonly byte[] Bytes = new byte[3000];

        static CommonTests()
        {
            Directory.CreateDirectory(App + "/shares");
            new Random().NextBytes(Bytes);
            // The stub keys a Baidu share by shareid_uk and a Vdisk share by its ID, matching the
            // links used below.
            File.WriteAllBytes(App + "/shares/123_456.rar", Bytes);
            File.WriteAllBytes(App + "/shares/789.zip", Bytes);
            // Binding to port 0 lets the system pick a free port, which is released again so the
            // stub can listen on it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Pan.Start(App + "/shares", port);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            // These application-domain values give the ASP.NET application path and virtual path,
            // making App the root under which saved files are expected in file/.
            AppDomain.CurrentDomain.SetData(".appPath", App);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
        }

        /// <summary>
        /// A new context for each test instance, so code that reads HttpContext.Current finds one.
        /// </summary>
        public CommonTests()
        {
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", TextWriter.Null));
        }

        static void AssertSaved(string path)
        {
            Assert.Equal(Bytes, File.ReadAllBytes(path));
        }

        [Fact]
        public void ShortLinksAndExtension()
        {
            Assert.Equal("/baidu/123_456.rar", Common.Jx_baidu_pan("http://pan.baidu.com/share/link?shareid=123&uk=456", ".rar"));
            Assert.Equal("/vdisk/789.zip", Common.Jx_Wei_pan("http://www.vdisk.cn/down/index/789", ".zip"));
            // A /s/ short share link carries no shareid or uk, so it yields the error message
            // instead of a short link.
            Assert.Equal("解析百度网盘文件出错,请给管理员反馈", Common.Jx_baidu_pan("http://pan.baidu.com/s/1abc", ".rar"));
            Assert.Equal(".rar", Common.getKzm("http://sd.vdisk.cn/789.rar"));
            Assert.Equal(".peltetro", Common.getKzm("789"));
        }

        [Fact]
        public void BaiduTqSavesTheSharedFile()
        {
            string name = Common.Baidu_Tq("http://pan.baidu.com/share/link?shareid=123&uk=456", ".rar", new Config());
            Assert.EndsWith(".rar", name);
            AssertSaved(App + "/file/" + name);
            // uk=4 matches no file, so the stub answers 404 and the call returns the error
            // message.
            Assert.Equal("提取百度网盘文件出错,请给管理员反馈", Common.Baidu_Tq("http://pan.baidu.com/share/link?shareid=123&uk=4", ".rar", new Config()));
        }

        [Fact]
        public void WeiPanSavesTheSharedFile()
        {
            string name = Common.Wei_pan("http://www.vdisk.cn/down/index/789", ".zip", new Config());
            AssertSaved(App + "/file/" + name);
            Assert.Equal("提取威盘文件出错,请给管理员反馈", Common.Wei_pan("http://www.vdisk.cn/down/index/78", ".zip", new Config()));
        }

        [Fact]
        public void PanFiledownResolvesShortLinks()
        {
            // a site resolves link after link: each page fetch must give its connection back
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal("http://sd.vdisk.cn/789.zip", Common.Pan_filedown("/vdisk/789.zip"));
            }
            // The stub's page writes the link with &amp;, and the expected result has a plain &.
            Assert.Equal("http://d.pcs.baidu.com/file?shareid=123&uk=456", Common.Pan_filedown("/baidu/123_456.rar"));
        }

        [Fact]
        public void FileDownKeepsDateFoldersAndMax()
        {
            // With IsDate the file lands under year/month/day without zero padding, for example
            // 2024/3/5.
            string name = Common.File_down("http://sd.vdisk.cn/789.zip", ".zip", new Config { IsDate = true, Max = 3 });
            DateTime now = DateTime.Now;
            AssertSaved(App + "/file/" + now.Year + "/" + now.Month + "/" + now.Day + "/" + name);
            // The same 3000-byte file passes with Max = 3 but is refused with Max = 1.
            Assert.Equal("对不起,您提取的文件过大,网盘不支持", Common.File_down("http://sd.vdisk.cn/789.zip", ".zip", new Config { Max = 1 }));
            // A .aspx extension is not kept; the saved name ends in .peltetro instead.
            Assert.EndsWith(".peltetro", Common.File_down("http://sd.vdisk.cn/789.zip", ".aspx", new Config()));
        }
    }
}
