/*
 * Builds one blog comment from a SharePoint list row element. ID and Created are read straight
 * from their attributes and converted, so a row lacking either fails, while the other fields are
 * read through GetAttributeValue.
 */
using System;
using System.Xml.Linq;

namespace MigrateSharePointToWordPress.Source
{
    public class BlogComment : IBlogElement
    {
        public int ID { get; set; }
        /// <summary>
        /// Left at 0 by the constructor.
        /// </summary>
        public int DestinationId { get; set; }
        public int PostID { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public DateTime Created { get; set; }
        public string CommentUrl { get; set; }
        public string EMail { get; set; }

        public BlogComment(XElement row)
        {
            ID = Convert.ToInt32(row.Attribute("ows_ID").Value);
            // The ows_PostTitle value passed through GetLookupId gives the PostID that ties this
            // comment to its post.
            PostID = row.GetAttributeValue("ows_PostTitle").GetLookupId();

            Title = row.GetAttributeValue("ows_Title");
            Body = row.GetAttributeValue("ows_Body");
            Created = Convert.ToDateTime(row.Attribute("ows_Created").Value);
            CommentUrl = row.GetAttributeValue("ows_CommentUrl");
            EMail = row.GetAttributeValue("ows_EmailAddress");
        }
    }
}
