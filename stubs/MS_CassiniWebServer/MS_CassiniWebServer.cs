// Stand-in for the Cassini web server that ships beside the web application: serves the files
// of <folder> at http://localhost:<port><virtual path>/ until it is stopped.
using System;
using System.IO;
using System.Net;

namespace MSInstaller
{
	public class MS_CassiniWebServer
	{
        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + args[1] + args[2] + "/");
            listener.Start();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = Path.Combine(args[0],
                    Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Substring(args[2].Length + 1));
                if (File.Exists(path))
                {
                    byte[] content = File.ReadAllBytes(path);
                    context.Response.OutputStream.Write(content, 0, content.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                } // end if
                context.Response.Close();
            } // end while
        } // end Main
	} // end MS_CassiniWebServer
} // end MSInstaller
