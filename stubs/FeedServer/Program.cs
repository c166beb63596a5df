/*
 * Stand-in for a NuGet v2 feed server, written from what ChocolateyService asks and reads. It serves
 * the .nupkg files of one folder on a loopback prefix: FindPackagesById()?id='<id>' answers with an
 * Atom feed of the packages' .nuspec metadata, newest first; $filter=IsLatestVersion keeps only the
 * newest and $top=N the newest N. Any other path gives 404.
 * Usage: FeedServer <folder> <prefix>, for example FeedServer ./packages http://localhost:8080/feed/
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Jalnoza.FeedServer
{
    /// <summary>
    /// Serves the .nupkg files of one folder as an Atom feed for FindPackagesById, answering on a
    /// background HttpListener thread until the listener that Serve returns is closed.
    /// </summary>
    public static class Program
    {
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace D = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        private static readonly XNamespace M = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

        public static void Main(string[] args)
        {
            Serve(args[0], args[1]);
            Console.WriteLine($"Serving {args[0]} on {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts answering requests in the background; closing the returned listener stops it.
        /// </summary>
        public static HttpListener Serve(string folder, string prefix)
        {
            var findPath = new Uri(prefix).AbsolutePath + "FindPackagesById()";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception) when (!listener.IsListening)
                    {
                        return;
                    }

                    Answer(folder, findPath, context);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(string folder, string findPath, HttpListenerContext context)
        {
            var request = context.Request;
            using (var response = context.Response)
            {
                if (request.Url.AbsolutePath != findPath)
                {
                    response.StatusCode = 404;
                    return;
                }

                var id = (request.QueryString["id"] ?? string.Empty).Trim('\'');
                var packages = Directory.GetFiles(folder, $"{id}.*.nupkg")
                    .Select(file => Read(file))
                    .Where(package => string.Equals(package.Element(D + "Id")?.Value, id, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(package => Version.TryParse(package.Element(D + "Version")?.Value, out var version) ? version : null)
                    .ToList();
                // Only an exact $filter=IsLatestVersion and $top are read; other OData options
                // such as $skip or $orderby are ignored here, though a NuGet v2 server honours
                // them.
                var top = request.QueryString["$filter"] == "IsLatestVersion" ? 1 : int.TryParse(request.QueryString["$top"], out var n) ? n : packages.Count;

                var feed = new XElement(Atom + "feed",
                    new XAttribute(XNamespace.Xmlns + "d", D),
                    new XAttribute(XNamespace.Xmlns + "m", M),
                    new XElement(Atom + "title", "Packages"),
                    packages.Take(top).Select(properties => new XElement(Atom + "entry", properties)));
                var body = Encoding.UTF8.GetBytes(feed.ToString());
                response.ContentType = "application/atom+xml;charset=utf-8";
                response.OutputStream.Write(body, 0, body.Length);
            }
        }

        /// <summary>
        /// Turns the package's .nuspec metadata into the m:properties of a feed entry.
        /// </summary>
        private static XElement Read(string file)
        {
            using (var zip = ZipFile.OpenRead(file))
            using (var stream = zip.Entries.First(entry => entry.FullName.EndsWith(".nuspec")).Open())
            {
                var metadata = XElement.Load(stream).Elements().First(element => element.Name.LocalName == "metadata");
                string Value(string name) => metadata.Elements().FirstOrDefault(element => element.Name.LocalName == name)?.Value;
                return new XElement(M + "properties",
                    new XElement(D + "Id", Value("id")),
                    new XElement(D + "Version", Value("version")),
                    new XElement(D + "Title", Value("title")),
                    new XElement(D + "Description", Value("description")),
                    new XElement(D + "ReleaseNotes", Value("releaseNotes")),
                    new XElement(D + "Published", new DateTimeOffset(File.GetLastWriteTimeUtc(file)).ToString("O")));
            }
        }
    }
}
