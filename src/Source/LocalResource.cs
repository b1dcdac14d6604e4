/*
 * Records a file referenced from a blog post, keeping the URL as written and an absolute,
 * URL-decoded form that BlogPost.AddResource compares by local path.
 */
using System;
using System.Diagnostics;
using System.Web;

namespace MigrateSharePointToWordPress.Source
{
    public class LocalResource
    {
        public string OriginalSourceUrl { get; set; }
        public string SourceUrl { get; set; }
        public int SourcePostId { get; set; }
        public string DestinationUrl { get; set; }
        public bool AlreadyUploaded { get; set; }

        [DebuggerStepThrough]
        public LocalResource(string sourceBlogUrl, string sourceFileUrl)
        {
            OriginalSourceUrl = sourceFileUrl;
            var fileAbsoluteUrl = new Uri(sourceFileUrl, UriKind.RelativeOrAbsolute);

            if (!fileAbsoluteUrl.IsAbsoluteUri)
            {
                var sourceBlogAbsoluteUrl = new Uri(sourceBlogUrl, UriKind.Absolute);
                fileAbsoluteUrl = new Uri(sourceBlogAbsoluteUrl, sourceFileUrl);
            }


            // Decoding turns %20 and + into spaces.
            SourceUrl = HttpUtility.UrlDecode(fileAbsoluteUrl.AbsoluteUri);
    }
	}
}
