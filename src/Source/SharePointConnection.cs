/*
 * Reads the posts and comments of a SharePoint blog through the Lists web service and turns them
 * into BlogPost objects, with their comments and local resource references attached. Connect must
 * run first: it creates the service proxy and finds the post and comment lists by their server
 * template, storing their titles and the posts list's URL. GetData then pages through the posts
 * list, fetches the comments, assigns each one to its post by ID and scans post bodies for links
 * to local resources. Progress and messages go to the BackgroundWorker given to the constructor,
 * and DownloadFile fetches a resource's bytes.
 */
using MigrateSharePointToWordPress.Controls;
using MigrateSharePointToWordPress.ListsService;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Linq;

namespace MigrateSharePointToWordPress.Source
{
    public class SharePointConnection
    {
        /// <summary>
        /// XML namespaces of the SOAP response, of the rowset data element and of its row elements;
        /// the queries below match element names against them.
        /// </summary>
        private readonly XNamespace _s = "http://schemas.microsoft.com/sharepoint/soap/";
        private readonly XNamespace _rs = "urn:schemas-microsoft-com:rowset";
        private readonly XNamespace _z = "#RowsetSchema";

        private readonly Log _log;

        private string _blogUrl;
        public string BlogUrl
        {
            get => _blogUrl;
            set
            {
                _blogUrl = value;
                RelativeBlogUrl = new Uri(value).LocalPath;
            }
        }
        internal string RelativeBlogUrl { get; set; }
        public string PostListName { get; set; }
        /// <summary>
        /// Set by Connect to the posts list's default view URL without /AllPosts.aspx;
        /// ExtractLocalUrls uses it to recognise links to posts.
        /// </summary>
        private string PostListServerRelativeUrl { get; set; }
        public string CommentListName { get; set; }

        private Lists _lists;
        private readonly BackgroundWorker _worker;

        /// <summary>
        /// Only the URL is read from the credential data; the worker receives every progress report
        /// and log message.
        /// </summary>
        public SharePointConnection(CredentialData credentialData, BackgroundWorker worker)
        {
            BlogUrl = credentialData.Url;
            _worker = worker;
            _log = new Log(worker);
        }

        public void Connect()
        {
            if (string.IsNullOrEmpty(BlogUrl))
                throw new Exception("The BlogUrl is not set.");

            // The proxy points at the site's lists.asmx endpoint and authenticates with the
            // default network credentials of the current security context.
            _lists = new Lists()
            {
                Url = string.Format("{0}/_vti_bin/lists.asmx", BlogUrl),
                Credentials = CredentialCache.DefaultNetworkCredentials
            };

            //indeterminate progress bar
            _worker.ReportProgress(new ProgressReport(ProgressReport.Indeterminate.Activate));
            
            
            _log.Info("Connecting to '" + BlogUrl + "' to get lists...");


            // GetListCollection returns an XmlNode, and its outer XML is parsed again so LINQ to
            // XML can query it.
            XDocument doc = XDocument.Parse(this._lists.GetListCollection().OuterXml);
            IEnumerable<XElement> lists = doc.Root.Descendants(XName.Get("List", _s.ToString()));

            // If several lists share a template, the last one in the collection wins, because each
            // match overwrites the earlier values.
            foreach (var list in lists)
            {
                XAttribute attr = list.Attribute(XName.Get("ServerTemplate"));

                if (attr != null && attr.Value == "301")//301 is blog posts list type
                {
                    this.PostListName = list.Attribute(XName.Get("Title")).Value;
                    // Removing the view page name leaves the list folder URL, so
                    // /blog/Lists/Posts/AllPosts.aspx becomes /blog/Lists/Posts.
                    this.PostListServerRelativeUrl = list.Attribute(XName.Get("DefaultViewUrl")).Value.Replace("/AllPosts.aspx", string.Empty);
                }
                else if (attr != null && attr.Value == "302") //302 is blog comments list type
                {
                    this.CommentListName = list.Attribute(XName.Get("Title")).Value;
                }
            }
            
            //stop indeterminate progress
            _worker.ReportProgress(new ProgressReport(ProgressReport.Indeterminate.Deactivate));

            // Checked after the indeterminate progress is stopped, so the bar does not keep
            // spinning when this throws.
            if (string.IsNullOrEmpty(this.PostListName) ||
                string.IsNullOrEmpty(this.PostListServerRelativeUrl) ||
                string.IsNullOrEmpty(this.CommentListName))
                throw new InvalidOperationException("Could not find posts and comments list in the specified web.");
        }

        /// <summary>
        /// Requires Connect and throws InvalidOperationException otherwise. Returns the posts
        /// sorted by ID, with their comments and local resources attached.
        /// </summary>
        public List<BlogPost> GetData()
        {
            if (_lists == null)
                throw new InvalidOperationException("The connection has to be established first. Call Connect() prior GetData().");

            // Replacement pairs read from replacestrings.txt are passed to every BlogPost as it is
            // built.
            var replaceStrings = GetReplaceStrings();

            var blogPosts = new List<BlogPost>();
            var listConfig = new SharePointListConfig(SharePointListConfig.ListType.Posts, this.PostListName, this.CommentListName);

            //indeterminate progress bar
            _worker.ReportProgress(new ProgressReport(ProgressReport.Indeterminate.Activate));
            _log.Info($"Reading {listConfig.ListItemType}...");

            //get first page of items
            var doc = GetListItems(listConfig);
            // Paging loop: each response's rs:data element may carry
            // ListItemCollectionPositionNext. When it does, the next page is requested from that
            // position, with PageSize set to this page's ItemCount, and the loop runs while
            // PageSize is non-empty. When the attribute is absent, both fields are cleared, which
            // ends the loop.
            do
            {
                var postRoot = doc.Root;

                foreach (var row in postRoot.Descendants(XName.Get("row", this._z.ToString())))
                {
                    blogPosts.Add(new BlogPost(row, RelativeBlogUrl, replaceStrings));
                }

                // First() throws if the response has no rs:data element.
                var dataElement = postRoot.Descendants(XName.Get("data", this._rs.ToString())).First();

                var nextpos = dataElement.Attribute("ListItemCollectionPositionNext");
                if (nextpos != null)
                {
                    listConfig.ListItemCollectionPosition = nextpos.Value;

                    if (!string.IsNullOrEmpty(listConfig.ListItemCollectionPosition))
                    {
                        listConfig.PageSize = dataElement.Attribute("ItemCount").Value;
                        _log.Verbose("Reading " + listConfig.PageSize + " " + listConfig.ListItemType + "...");
                        doc = GetListItems(listConfig);
                    }
                }
                else
                {
                    listConfig.PageSize = null;
                    listConfig.ListItemCollectionPosition = null;
                }

            } while (!string.IsNullOrEmpty(listConfig.PageSize));

            _log.Info($"Got {blogPosts.Count} posts. Now fetching comments...");

            IList<BlogComment> comments;
            // Comments are fetched only when at least one post exists; the first post is passed to
            // build the comments query configuration.
            if (blogPosts.Count > 0)
            {
                comments = GetComments(listConfig, blogPosts.First());

                //hand each comment to its post
                foreach (var comment in comments)
                {
                    // SingleOrDefault throws if two posts share an ID, and a comment whose post is
                    // not found is dropped.
                    var post = blogPosts.SingleOrDefault(p => p.ID == comment.PostID);
                    if (post != null)
                        post.Comments.Add(comment);
                }

                _log.Info($"Got {comments.Count} comments and added them to their posts.");
            }

            // Runs after the comments are attached, on the list before it is sorted.
            ExtractLocalUrls(blogPosts);

            //stop indeterminate progress
            _worker.ReportProgress(new ProgressReport(ProgressReport.Indeterminate.Deactivate));

            // The new list is sorted by ID
            var posts = blogPosts.OrderBy(p => p.ID).ToList();
            return posts;
        }

        /// <summary>
        /// Uses the same paging scheme as GetData, driven by a comments configuration derived from
        /// the posts configuration; each row becomes a BlogComment.
        /// </summary>
        private IList<BlogComment> GetComments(SharePointListConfig postsConfig, BlogPost post)
        {
            var comments = new List<BlogComment>();

            //set up the comments list config
            var commentsConfig = postsConfig.GetCommentsConfig(post);

            // Execute the CAML query.
            var doc = GetListItems(commentsConfig);

            do
            {
                var commentRoot = doc.Root;

                foreach (var row in commentRoot.Descendants(XName.Get("row", this._z.ToString())))
                {
                    comments.Add(new BlogComment(row));
                }

                //the page's data element
                var dataElement = commentRoot.Descendants(XName.Get("data", _rs.ToString())).First();
                //position of the next page
                var nextpos = dataElement.Attribute("ListItemCollectionPositionNext");
                if (nextpos != null)
                {
                    commentsConfig.ListItemCollectionPosition = nextpos.Value;

                    if (!string.IsNullOrEmpty(commentsConfig.ListItemCollectionPosition))
                    {
                        commentsConfig.PageSize = dataElement.Attribute("ItemCount").Value;
                        doc = GetListItems(commentsConfig);
                    }
                }
                else
                {
                    commentsConfig.PageSize = null;
                    commentsConfig.ListItemCollectionPosition = null;
                }

            } while (!string.IsNullOrEmpty(commentsConfig.PageSize));

            if (comments.Count != 0)
                _log.Info($"\tGot {comments.Count} comments.");

            return comments;
        }

        /// <summary>
        /// Builds the SOAP query parts: an empty Query, the field list for the list type, and
        /// QueryOptions that ask for UTC dates, leave out mandatory columns and, on later pages,
        /// pass the paging position.
        /// </summary>
        private XDocument GetListItems(SharePointListConfig config)
        {
            var xmlDoc = new XmlDocument();
            System.Xml.XmlNode query = xmlDoc.CreateNode(XmlNodeType.Element, "Query", "");
            System.Xml.XmlNode viewFields = xmlDoc.CreateNode(XmlNodeType.Element, "ViewFields", "");
            System.Xml.XmlNode queryOptions = xmlDoc.CreateNode(XmlNodeType.Element, "QueryOptions", "");

            if (!string.IsNullOrEmpty(config.ListItemCollectionPosition))
            {
                // The position token can contain &, which has to be escaped before it goes into
                // InnerXml, or the markup would not parse.
                queryOptions.InnerXml = string.Format("<IncludeMandatoryColumns>FALSE</IncludeMandatoryColumns><DateInUtc>TRUE</DateInUtc><Paging ListItemCollectionPositionNext=\"{0}\" />", config.ListItemCollectionPosition.Replace("&", "&amp;"));
            }
            else
            {
                queryOptions.InnerXml = "<IncludeMandatoryColumns>FALSE</IncludeMandatoryColumns><DateInUtc>TRUE</DateInUtc>";
            }

            // Posts and comments need different columns; any list type other than Posts gets the
            // comment fields.
            if (config.ListItemType == SharePointListConfig.ListType.Posts)
            {
                viewFields.InnerXml = "<FieldRef Name='ID' />" +
                    "<FieldRef Name='Title'/>" +
                    "<FieldRef Name='Body'/>" +
                    "<FieldRef Name='PublishedDate'/>" +
                    "<FieldRef Name='BlogTitleForUrl'/>" +
                    "<FieldRef Name='Categories'/>" +
                    "<FieldRef Name='PostCategory'/>" +
                    "<FieldRef Name='Author'/>";
            }
            else
            {
                viewFields.InnerXml = "<FieldRef Name='ID' />" +
                    "<FieldRef Name='Title'/>" +
                    "<FieldRef Name='Body'/>" +
                    "<FieldRef Name='PostTitle'/>" +
                    "<FieldRef Name='CommentUrl'/>" +
                    "<FieldRef Name='EmailAddress'/>" +
                    "<FieldRef Name='Author'/>" +
                    "<FieldRef Name='Created'/>";
            }

            try
            {
                // The row limit and web ID are passed as null, which leaves them to the service.
                var doc = this._lists.GetListItems(config.GetListName(), null, query, viewFields, /* rowLimit */ null, queryOptions, /* webID */ null);
                XDocument docItems = XDocument.Parse(doc.OuterXml); //XML Linq friendlier.
                return docItems;
            }
            catch (SoapException ex)
            {
                // Rewraps the exception so the server's detail text, if any, shows in the message;
                // the original stays as the inner exception.
                throw new Exception(ex.Message + Environment.NewLine + ex.Detail?.InnerText, ex);
            }
        }
        
        /// <summary>
        /// Adds each post's references to resources on the blog site through AddResource, in
        /// several passes over the body. The passes find bodies that contain another post's EbeUrl,
        /// links to Post.aspx?Id=n under the posts list URL, attribute values starting with a
        /// slash, and attribute values starting with the blog's absolute URL, plus its http form
        /// when the blog uses https.
        /// </summary>
        public void ExtractLocalUrls(List<BlogPost> blogPosts)
        {
            var uri = new Uri(this.BlogUrl);
            // Captures the whole link in url and the post number in id, ignoring case;
            // /blog/Lists/Posts/Post.aspx?Id=42 gives id 42.
            var postIdRegWithDomain = new Regex("(?<url>" + Regex.Escape(PostListServerRelativeUrl) + "/Post.aspx\\?Id=(?<id>\\d+))", RegexOptions.IgnoreCase);
            // Matches any attribute value that opens with a slash, such as src="/blog/img.png",
            // and captures up to the closing quote.
            var srcRegNoDomain = new Regex("=\"(?<url>/(.)[^\"]+)");
            var srcRegWithDomain = new Regex("=\"(?<url>" + Regex.Escape(uri.AbsoluteUri) + "/(.)[^\"]+)");
            Regex srcRegWithDomainNonSsl = null;
            // Built only for https sites, so that links written with plain http to the same
            // address are also found.
            if (uri.Scheme == "https")
                srcRegWithDomainNonSsl = new Regex("=\"(?<url>" + Regex.Escape(uri.AbsoluteUri.Replace("https", "http")) + "/(.)[^\"]+)");

            // Posts with a non-empty EbeUrl can be referenced by that URL. Every post is compared
            // with every such post, so the cost grows with the number of posts times the number of
            // referenced posts.
            var postsWithWikiRefs = blogPosts.Where(p => !string.IsNullOrEmpty(p.EbeUrl)).ToList();
            if (postsWithWikiRefs.Count > 0)
            {
                //find posts containing a wiki ref
                foreach (var postToChange in blogPosts)
                {
                    foreach (var postWithWikiRef in postsWithWikiRefs)
                    {
                        if (postToChange.Body.Contains(postWithWikiRef.EbeUrl))
                            postToChange.AddResource(new LocalResource(BlogUrl, postWithWikiRef.EbeUrl)
                            {
                                SourcePostId = postWithWikiRef.ID
                            });
                    }
                }
            }

            foreach (var post in blogPosts)
            {
                foreach (Match match in postIdRegWithDomain.Matches(post.Body))
                {
                    post.AddResource(new LocalResource(BlogUrl, match.Groups["url"].Value)
                    {
                        SourcePostId = Convert.ToInt32(match.Groups["id"].Value)
                    });
                }
                foreach (Match match in srcRegNoDomain.Matches(post.Body))
                {
                    post.AddResource(new LocalResource(BlogUrl, match.Groups["url"].Value));
                }
                foreach (Match match in srcRegWithDomain.Matches(post.Body))
                {
                    post.AddResource(new LocalResource(BlogUrl, match.Groups["url"].Value));
                }
                if (srcRegWithDomainNonSsl != null)
                {
                    foreach (Match match in srcRegWithDomainNonSsl.Matches(post.Body))
                    {
                        post.AddResource(new LocalResource(BlogUrl, match.Groups["url"].Value));
                    }
                }
            }

            // Counts posts that have at least one resource, not the resources themselves.
            _log.Info("Found " + blogPosts.Count(p => p.LocalResources.Count > 0) + " posts with references to local resources.");
        }

        /// <summary>
        /// Reads the whole response into memory and returns it as a byte array; the request uses
        /// WebRequest defaults, and no credentials are set on it here.
        /// </summary>
        public byte[] DownloadFile(string fileUrl)
        {
            byte[] data;
            var request = WebRequest.Create(fileUrl);

            using (var response = request.GetResponse())
            {
                using (var responseStream = response.GetResponseStream())
                {
                    using (var memory = new MemoryStream())
                    {
                        responseStream.CopyTo(memory);
                        data = memory.ToArray();
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Reads replacestrings.txt from the application's base directory, and a missing file gives
        /// an empty dictionary. Each line with exactly two non-empty parts separated by ;# becomes
        /// one pair, so old;#new maps old to new. Other lines are skipped, and a repeated key makes
        /// Add throw.
        /// </summary>
        private Dictionary<string, string> GetReplaceStrings()
        {
            var replaceStrings = new Dictionary<string, string>();

            var file = new FileInfo(AppDomain.CurrentDomain.BaseDirectory + "\\replacestrings.txt");
            if (!file.Exists)
            {
                return replaceStrings;
            }

            using (var reader = System.IO.File.OpenText(file.FullName))
            {
                var line = reader.ReadLine();
                while (line != null)
                {
                    var pair = line.Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
                    if (pair.Length == 2)
                    {
                        replaceStrings.Add(pair[0], pair[1]);
                    }

                    line = reader.ReadLine();
                }
            }

            return replaceStrings;
        }
    }
}
