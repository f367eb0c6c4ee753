/*
 * Pulls files out of cloud-disk share pages and stores them on the site. It fetches a share page
 * as UTF-8 text and cuts out the first direct-download URL: the text from a host prefix up to the
 * next double quote. File_down then streams that URL into the site's file folder and returns the
 * new file name. The Jx_ methods turn a share URL into a short path carrying its ids, and
 * Pan_filedown turns such a path back into a share page and a fresh direct URL. Most methods
 * return a message string instead of throwing.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace peltetro.com
{
    public class Common
    {
        // extensions that the site's server runs rather than serves
        static readonly string[] ServerExtensions = { ".asp", ".aspx", ".asa", ".asax", ".ascx", ".ashx", ".asmx", ".axd", ".cer", ".cdx", ".config", ".cshtml", ".vbhtml", ".svc", ".rem", ".soap", ".xamlx", ".shtml", ".shtm", ".stm", ".php" };

        public static string Baidu_Tq(string url,string wjlx,Config cg)
        {
            string rs = "";
            try
            {
                string html = GetHtmlSourceTextByUrl(url).Trim();
                // If the prefix is absent, IndexOf gives -1 and Substring throws into the catch
                // below.
                rs = html.Substring(html.IndexOf("http://d.pcs.baidu.com"));
                rs = rs.Substring(0, rs.IndexOf("\""));
                // Turns the HTML-escaped "&amp;" separators in the link back into plain "&".
                rs = rs.Replace("amp;","");
                rs = File_down(rs,wjlx,cg);
            }
            catch (Exception ex)
            {
                // File_down reports its own failures as its return value, so only page fetch and
                // parsing errors reach here.
                rs = "提取百度网盘文件出错,请给管理员反馈";
            }
            return rs;
        }


        public static string Wei_pan(string url,string wjlx,Config cg)
        {
            string rs = "";
            
            try
            {
                string html = GetHtmlSourceTextByUrl(url).Trim();
               
                rs = html.Substring(html.IndexOf("http://sd.vdisk.cn"));
                rs = rs.Substring(0, rs.IndexOf("\""));
                rs = File_down(rs,wjlx,cg);
            }
            catch (Exception ex)
            {
                rs = "提取威盘文件出错,请给管理员反馈";
            }
            return rs;
        }


        public static string Jx_Wei_pan(string url,string wjlx)
        {
            string rs = "";
            try
            {
                // Everything after the last slash is the id, e.g. ".../index/12345" with ".zip"
                // gives "/vdisk/12345.zip".
                string file_id = url.Substring(url.LastIndexOf("/") + 1);
                rs = "/vdisk/" + file_id+wjlx;

            }
            catch (Exception ex)
            {
                rs = "解析威盘文件出错,请给管理员反馈";
            }
            return rs;
        }

        public static string Jx_baidu_pan(string url,string wjlx)
        {
            string rs = "";
            try
            {
                // Adding 8 skips "shareid=", and the value must end at an "&", e.g.
                // "?shareid=111&uk=222" with ".rar" gives "/baidu/111_222.rar".
                string str = url.Substring(url.IndexOf("shareid=") + 8);
                string shareid = str.Substring(0,str.IndexOf("&"));
                // Split takes the rest of the string when no "&" follows, so uk may come last in
                // the query.
                string uk = url.Substring(url.IndexOf("uk=") + 3).Split('&')[0];
                rs = "/baidu/" + shareid + "_" + uk + wjlx; 
            }
            catch (Exception ex)
            {
                rs = "解析百度网盘文件出错,请给管理员反馈";
            }
            return rs;
        }

        /// <summary>
        /// The id, or the shareid_uk pair, is read back up to the first dot of the path. A URL
        /// matching neither word returns an empty string, and there is no catch here, so parse
        /// errors propagate.
        /// </summary>
        public static string Pan_filedown(string url)
        {
            string rs = "";
            string file_str = "";
            string id = "";
            string shareid = "";
            string uk = "";
            if (url.IndexOf("vdisk") > -1)
            {
                file_str = url.Substring(url.IndexOf("vdisk/") + 6);
                id = file_str.Substring(0, file_str.IndexOf("."));
                rs =  "http://www.vdisk.cn/down/index/" + id;
                string html = GetHtmlSourceTextByUrl(rs).Trim();

                rs = html.Substring(html.IndexOf("http://sd.vdisk.cn"));
                rs = rs.Substring(0, rs.IndexOf("\""));
            }
            if (url.IndexOf("baidu") > -1)
            {
                file_str = url.Substring(url.IndexOf("baidu/") + 6);
                shareid = file_str.Substring(0, file_str.IndexOf("_"));
                // The length is the span between "_" and ".", so "111_222.rar" gives "222".
                uk = file_str.Substring(file_str.IndexOf("_")+1, file_str.IndexOf(".") - file_str.IndexOf("_") - 1);
                rs = "http://pan.baidu.com/share/link?shareid=" + shareid + "&uk=" + uk;
                string html = GetHtmlSourceTextByUrl(rs).Trim();

                rs = html.Substring(html.IndexOf("http://d.pcs.baidu.com"));
                rs = rs.Substring(0, rs.IndexOf("\""));
                rs = rs.Replace("amp;", "");
            }
            return rs;
        }
        public static string File_down(string url,string kzm,Config cg)
        {
            string file_name = "";
            try
            {
                HttpWebRequest Myrq = WebRequest.Create(url) as HttpWebRequest;
                HttpWebResponse Myrp = Myrq.GetResponse() as HttpWebResponse;
                // ContentLength is in bytes and Max is in KB. Integer division truncates, so the
                // default 40960 admits 40 MB plus under 1 KB.
                if (Myrp.ContentLength / 1024 <= cg.Max)
                {
                    // The extension is kept only if it is made of dot-word groups such as
                    // ".tar.gz" and its last part is not in ServerExtensions. Otherwise the name
                    // ends in ".peltetro".
                    file_name = getFileName(Regex.IsMatch(kzm, "^(\\.\\w+)+$") && Array.IndexOf(ServerExtensions, Path.GetExtension(kzm).ToLower()) < 0 ? kzm : ".peltetro");
                    Stream Mys = Myrp.GetResponseStream();
                    byte[] btArray = new byte[32768];
                    int contentSize = 0;
                    string file_path = "";

                    if (cg.IsDate)
                        file_path = getFileDate();
                    // This needs the current HTTP request. With IsDate the folder is
                    // file\year\month\day.
                    file_path = HttpContext.Current.Server.MapPath("file\\" + file_path);
                        
                    if (!Directory.Exists(file_path))
                    {
                        Directory.CreateDirectory(file_path);
                    }
                    using (Mys)
                    using (FileStream fs = new FileStream(file_path + file_name, FileMode.CreateNew))
                    {
                        int iRead;
                        do
                        {
                            // The final Read returns 0, which writes nothing and ends the loop.
                            iRead = Mys.Read(btArray, 0, btArray.Length);
                            fs.Write(btArray, 0, iRead);
                            contentSize += iRead;
                        } while (iRead > 0);
                        fs.Flush();
                        fs.Close();
                    }
                }
                else
                {
                    file_name = "对不起,您提取的文件过大,网盘不支持";
                }

                Myrp.Close();
            }
            catch (Exception ex)
            {
                // The exception text is returned in place of a file name.
                file_name = ex.Message;
            }
            return file_name;
        }
        public static string GetHtmlSourceTextByUrl(string url)
        {
            WebRequest webrequest = WebRequest.Create(url);
            webrequest.Timeout = 30000;
            using (WebResponse webresponse = webrequest.GetResponse())
            {
                Stream strm = webresponse.GetResponseStream();
                // The page is decoded as UTF-8 whatever charset the server declares.
                StreamReader sr1 = new StreamReader(strm, Encoding.UTF8);
                return sr1.ReadToEnd();
            }
        }


        public static string getFileName(string kzm)
        {
            // A timestamp to hundredths of a second plus a random number from 1 to 998 makes name
            // clashes unlikely but possible.
            return DateTime.Now.ToString("yyyyMMddHHmmssff") + new Random().Next(1, 999).ToString() + kzm;
        }

        public static string getFileDate()
        {
            DateTime now = DateTime.Now;
            // Parts are not zero-padded, e.g. a ninth month gives "\9\".
            return now.Year + "\\"
                    + now.Month + "\\"
                    + now.Day + "\\";
        }
        /// <summary>
        /// The result runs from the last dot on, and ".peltetro" is used when there is no dot.
        /// </summary>
        public static string getKzm(string url)
        {
            if (url.LastIndexOf(".") > -1)
                return url.Substring(url.LastIndexOf("."));
            else
                return ".peltetro";
        }
    }
}
