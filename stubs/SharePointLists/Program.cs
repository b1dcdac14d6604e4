// Stand-in for SharePoint's Lists web service (lists.asmx), which can't be had here.
// It serves the sites under a data folder on http://127.0.0.1:8081/<site>, each site a folder
// with a lists.xml that holds the site's lists and their rows:
//   <Lists><List Title="Posts" ServerTemplate="301"><row ows_ID="1" ows_Title="..." /></List></Lists>
// POST <site>/_vti_bin/lists.asmx answers GetListCollection and GetListItems (paged) from that
// file; a GET of any other path under the site answers the file at that path in the data folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SharePointLists
{
    static class Program
    {
        /// <summary>
        /// Without a rowLimit argument each page holds three rows, whereas SharePoint falls back to
        /// the row limit of the list's default view.
        /// </summary>
        const int PageSize = 3;
        const string ServicePath = "/_vti_bin/lists.asmx";
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Lists = "http://schemas.microsoft.com/sharepoint/soap/";
        static readonly XNamespace Rs = "urn:schemas-microsoft-com:rowset";
        static readonly XNamespace Z = "#RowsetSchema";

        static void Main(string[] args)
        {
            var dataFolder = args[0];
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8081/");
            listener.Start();
            Console.WriteLine("Serving " + dataFolder + " on http://127.0.0.1:8081/");
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context, dataFolder);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static void Handle(HttpListenerContext context, string dataFolder)
        {
            var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            if (context.Request.HttpMethod != "POST" || !path.EndsWith(ServicePath, StringComparison.OrdinalIgnoreCase))
            {
                var file = Path.Combine(dataFolder, path.TrimStart('/'));
                if (!File.Exists(file))
                {
                    context.Response.StatusCode = 404;
                    return;
                }
                var bytes = File.ReadAllBytes(file);
                context.Response.ContentType = "application/octet-stream";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                return;
            }

            var site = path.Substring(0, path.Length - ServicePath.Length);
            var listsFile = Path.Combine(dataFolder, site.Trim('/'), "lists.xml");
            if (!File.Exists(listsFile))
            {
                context.Response.StatusCode = 404;
                return;
            }
            var lists = XElement.Load(listsFile);
            var call = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();

            XElement result;
            if (call.Name.LocalName == "GetListCollection")
            {
                // Each list carries only Title, ServerTemplate and DefaultViewUrl, far fewer
                // attributes than SharePoint returns, so reading any other attribute of a list
                // finds nothing.
                result = new XElement(Lists + "Lists", lists.Elements("List").Select(list => new XElement(Lists + "List",
                    new XAttribute("Title", (string)list.Attribute("Title")),
                    new XAttribute("ServerTemplate", (string)list.Attribute("ServerTemplate")),
                    new XAttribute("DefaultViewUrl", site + "/Lists/" + (string)list.Attribute("Title") + ((string)list.Attribute("ServerTemplate") == "301" ? "/AllPosts.aspx" : "/AllItems.aspx")))));
            }
            else if (call.Name.LocalName == "GetListItems")
            {
                var listName = (string)call.Element(Lists + "listName");
                // The list is matched by title only; SharePoint's listName also accepts the list's
                // GUID.
                var list = lists.Elements("List").FirstOrDefault(l => (string)l.Attribute("Title") == listName);
                if (list == null)
                {
                    WriteFault(context, "List does not exist.");
                    return;
                }
                result = GetListItems(call, list);
            }
            else
            {
                WriteFault(context, "Unknown method " + call.Name.LocalName + ".");
                return;
            }

            var response = new XElement(Lists + call.Name.LocalName + "Response",
                new XElement(Lists + call.Name.LocalName + "Result", result));
            Write(context, new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", response)));
        }

        /// <summary>
        /// One page of the list's rows in ID order: those after the Paging position of the query
        /// options, at most rowLimit of them (or the page size of its own), with the position of
        /// the next page while rows remain.
        /// </summary>
        static XElement GetListItems(XElement call, XElement list)
        {
            var rowLimit = (string)call.Element(Lists + "rowLimit");
            var pageSize = string.IsNullOrEmpty(rowLimit) ? PageSize : int.Parse(rowLimit);
            var paging = call.Descendants().FirstOrDefault(e => e.Name.LocalName == "Paging");
            var position = Regex.Match((string)paging?.Attribute("ListItemCollectionPositionNext") ?? "", @"p_ID=(\d+)");
            var afterId = position.Success ? int.Parse(position.Groups[1].Value) : 0;

            // Any query, viewFields or viewName in the call is ignored: every row goes out with
            // all its attributes in ows_ID order, where SharePoint would filter, sort and choose
            // fields by them.
            var rows = list.Elements("row").Where(r => (int)r.Attribute("ows_ID") > afterId).OrderBy(r => (int)r.Attribute("ows_ID")).ToList();
            var page = rows.Take(pageSize).ToList();
            var data = new XElement(Rs + "data", new XAttribute("ItemCount", page.Count),
                page.Select(row => new XElement(Z + "row", row.Attributes())));
            if (rows.Count > page.Count)
                data.Add(new XAttribute("ListItemCollectionPositionNext", "Paged=TRUE&p_ID=" + (string)page.Last().Attribute("ows_ID")));

            return new XElement("listitems",
                new XAttribute(XNamespace.Xmlns + "rs", Rs),
                new XAttribute(XNamespace.Xmlns + "z", Z),
                data);
        }

        static void WriteFault(HttpListenerContext context, string error)
        {
            context.Response.StatusCode = 500;
            Write(context, new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body", new XElement(Soap + "Fault",
                    new XElement("faultcode", "soap:Server"),
                    new XElement("faultstring", "Exception of type 'Microsoft.SharePoint.SoapServer.SoapServerException' was thrown."),
                    new XElement("detail", new XElement(Lists + "errorstring", error))))));
        }

        static void Write(HttpListenerContext context, XElement envelope)
        {
            context.Response.ContentType = "text/xml; charset=utf-8";
            using (var writer = new StreamWriter(context.Response.OutputStream))
                writer.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting));
        }
    }
}
