/*
 * Holds the settings for reading one page of a SharePoint blog list: the list type, both list
 * names, a page size of 30 and a paging position that starts empty. GetCommentsConfig turns a
 * posts config into a comments config for one post. The new config copies both list names but
 * starts paging afresh, so GetListName then returns the comment list.
 */
using System;
using System.ComponentModel;

namespace MigrateSharePointToWordPress.Source
{
    internal class SharePointListConfig
    {
        #region Enums

        internal enum ListType
        {
            Posts,
            Comments
        }

        #endregion

        public ListType ListItemType { get; set; }
        public string BlogListName { get; set; }
        public string CommentListName { get; set; }
        public string ListItemCollectionPosition { get; set; }

        /// <summary>
        /// The attribute only records the default; the constructor is what sets 30.
        /// </summary>
        [DefaultValue("30")]
        public string PageSize { get; set; }

        public BlogPost Post { get; set; }

        public SharePointListConfig(ListType listType, string postListName, string commentListName)
        {
            ListItemType = listType;
            ListItemCollectionPosition = string.Empty;
            PageSize = "30";

            BlogListName = postListName;
            CommentListName = commentListName;
        }

        public string GetListName()
        {
            switch (ListItemType)
            {
                case ListType.Posts:
                    return BlogListName;
                case ListType.Comments:
                    return CommentListName;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public SharePointListConfig GetCommentsConfig(BlogPost post)
        {
            var config = new SharePointListConfig(ListType.Comments, BlogListName, CommentListName) { Post = post };
            return config;
        }
    }
}
