// Stand-in for the two web services that the Weather and Web Search plugins were written for,
// which no longer exist. It listens on 127.0.0.1 as an HTTP proxy (point http_proxy at it), so
// neither plugin's URL changes, and answers from weather.txt and pages.txt beside it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Web;

namespace WebServices
{
    class Program
    {
        static string Dir = AppDomain.CurrentDomain.BaseDirectory;

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + port);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Answer(client.GetStream());
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
        }

        static void Answer(NetworkStream stream)
        {
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            string[] request = reader.ReadLine().Split(' ');
            while (reader.ReadLine() != "") { }
            Console.WriteLine(request[1]);
            // A proxy request line carries an absolute URL, so resolving it against this base
            // keeps that URL's own host. Only the path and query are then matched, and the host
            // and the request method are ignored, whereas a real HTTP proxy would forward the
            // request to the named host.
            Uri uri = new Uri(new Uri("http://localhost/"), request[1]);
            NameValueCollection query = HttpUtility.ParseQueryString(uri.Query);
            string body;
            string status = "200 OK";
            if (uri.AbsolutePath == "/ig/api")
            {
                body = Weather(query["weather"] ?? "");
            }
            else if (uri.AbsolutePath == "/WebSearchService/rss/webSearch.xml")
            {
                body = Search(query["query"] ?? "");
            }
            else
            {
                status = "404 Not Found";
                body = "";
            }
            byte[] content = Encoding.UTF8.GetBytes(body);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 " + status + "\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(content, 0, content.Length);
        }

        static IEnumerable<string[]> Rows(string file)
        {
            return File.ReadAllLines(Path.Combine(Dir, file)).Where(l => l != "" && !l.StartsWith("#")).Select(l => l.Split('\t'));
        }

        static string Attr(string name, string value)
        {
            return "<" + name + " data=\"" + SecurityElement.Escape(value) + "\"/>";
        }

        static string Weather(string place)
        {
            StringBuilder xml = new StringBuilder("<?xml version=\"1.0\"?><xml_api_reply version=\"1\"><weather>");
            List<string[]> days = Rows("weather.txt").Where(r => r[0].Equals(place.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (days.Count > 0)
            {
                xml.Append("<forecast_information>" + Attr("city", days[0][1]) + "</forecast_information>");
                foreach (string[] day in days)
                {
                    xml.Append("<forecast_conditions>" + Attr("day_of_week", day[2]) + Attr("low", day[3]) + Attr("high", day[4]) + Attr("condition", day[5]) + "</forecast_conditions>");
                }
            }
            return xml.Append("</weather></xml_api_reply>").ToString();
        }

        static string Search(string words)
        {
            string[] wanted = words.ToLower().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder xml = new StringBuilder("<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>Search results for " + SecurityElement.Escape(words) + "</title>");
            foreach (string[] page in Rows("pages.txt"))
            {
                string text = (page[0] + " " + page[2]).ToLower();
                if (wanted.Length > 0 && wanted.All(w => text.Contains(w)))
                {
                    xml.Append("<item><title>" + SecurityElement.Escape(page[0]) + "</title><link>" + SecurityElement.Escape(page[1]) + "</link><description>" + SecurityElement.Escape(page[2]) + "</description></item>");
                }
            }
            return xml.Append("</channel></rss>").ToString();
        }
    }
}
