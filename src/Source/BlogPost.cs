using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ExportToWordpress.XMLRPC;

namespace MigrateSharePointToWordPress.Source
{
    /// <summary>
    /// A source post with its comments and the files it links, each file kept once.
    /// </summary>
    public class BlogPost : IBlogElement
    {
        private readonly Dictionary<string, string> _replaceStrings;
        private string _body;
        public int ID { get; set; }
        public int DestinationId { get; set; }
        public string Title { get; set; }
        public string BlogTitleForUrl { get; set; }
        public DateTime Created { get; set; }
        public DateTime Published { get; set; }

        public string Body
        {
            get
            {
                return _body;
            }
            set
            {
                // Every assignment runs the replacement patterns, so Body always holds cleaned
                // markup.
                _body = ReplaceStringsInBody(value);
            }
        }

        public List<string> Tags { get; set; }
        public List<LocalResource> LocalResources { get; set; }
        public List<BlogComment> Comments { get; set; }
        public string EbeUrl { get; set; }

        public BlogPost()
        {
            LocalResources = new List<LocalResource>();
            Comments = new List<BlogComment>();
            // Replace some strings from SharePoint html with wordpress conform tags
            _replaceStrings = new Dictionary<string, string>();
    	}

        public BlogPost(XElement row, string relativeBlogUrl, Dictionary<string, string> replaceStrings): this()
        {
            // Must be set before Body is assigned below, or the patterns from the caller would not
            // be applied.
            _replaceStrings = replaceStrings;
            ID = Convert.ToInt32(row.Attribute("ows_ID").Value);

            Title = row.GetAttributeValue("ows_Title");
            // A row without a body gives an empty one, which the patterns and link searches can read.
            Body = row.GetAttributeValue("ows_Body") ?? string.Empty;
            // Falls back to ows_PostCategory when ows_Categories is absent.
            var attr = (row.GetAttributeValue("ows_Categories") ?? row.GetAttributeValue("ows_PostCategory"));
            Tags = attr.GetLookupValues();
            Created = Convert.ToDateTime(row.Attribute("ows_Created").Value);
            Published = Convert.ToDateTime(row.Attribute("ows_PublishedDate").Value);
            BlogTitleForUrl = row.GetAttributeValue("ows_BlogTitleForUrl");

            if (!string.IsNullOrEmpty(BlogTitleForUrl))
            {
                // Builds the old article link, e.g. created on 5 March 2012 with title "hello"
                // gives "{relativeBlogUrl}/archive/2012/03/05/hello.aspx".
                EbeUrl = string.Format("{0}/archive/{1}/{2}/{3}/{4}.aspx", relativeBlogUrl, Created.Year, Created.ToString("MM"), Created.ToString("dd"), BlogTitleForUrl);
            }
        }



        /// <summary>
        /// Tags go out both as categories and as keywords.
        /// </summary>
        public NewPostContent GetPostContent()
        {
            var post = new NewPostContent(true)
            {
                title = Title,
                description = Body,
                dateCreated = Published,
                categories = Tags.ToArray(),
                mt_keywords = Tags.ToArray()
            };
            return post;
        }

        public void AddResource(LocalResource resource)
        {
            /*
             * check to see if the original url is is already added:
             * we need to do that for multiple urls leading on the same resource:
             * 
             *  file.aspx
             * /file.aspx?VeryImportantVariableEspeciallyForNonCaseSensitiveUrls=1
             */

            if (LocalResources.Any(r => r.OriginalSourceUrl == resource.OriginalSourceUrl))
                return;

            /*
             * When content source urls are mixed with absolute and relative links
             * the source urls on which to check for the local resource can be identical
             * but with different notations:
             * http://...content/very-relevant/blogpost/picture.jpeg
             * OR
             * ...content/very-relevant/blogpost/picture.jpeg
             */

            var localPath = new Uri(resource.SourceUrl, UriKind.RelativeOrAbsolute).LocalPath;
            // SingleOrDefault throws if two stored entries share this path; the checks here keep
            // adding such a second entry from happening.
            var local = LocalResources.SingleOrDefault(r => new Uri(r.SourceUrl, UriKind.RelativeOrAbsolute).LocalPath == localPath);

            if (local != null)
            {
                var uri = new Uri(local.OriginalSourceUrl, UriKind.RelativeOrAbsolute);
                // A second notation of a stored file reduces the stored original URL to its path
                // and is itself dropped.
                if (uri.IsAbsoluteUri)
                    local.OriginalSourceUrl = uri.LocalPath;
            }
            else
                LocalResources.Add(resource);
        }

        private string ReplaceStringsInBody(string value)
        {
            // Patterns run in dictionary order, each on the output of the previous one, and are
            // treated as regular expressions.
            foreach (var replacement in _replaceStrings)
            {
                value = Regex.Replace(value, replacement.Key, replacement.Value);
            }
            return value;
        }

    }
}
