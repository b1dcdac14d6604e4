/*
 * Declares the XML-RPC interface and the structs that WordPressConnection sends and receives. Each
 * field name is used as the member name in the XML-RPC struct.
 * XmlRpcMissingMapping(MappingAction.Ignore) lets a member have no counterpart without raising an
 * error. The constructors taking a bool ignore their argument; they zero every field and then fill
 * in defaults. WordpressFile also detects the MIME type of its bytes through urlmon.
 */
using System;
using CookComputing.XmlRpc;

namespace ExportToWordpress.XMLRPC
{
	[XmlRpcMissingMapping(MappingAction.Ignore)]
	public struct TaxonomyContent
	{
		public string name;
		public string taxonomy;
		public string slug;
		public string description;
		/// <summary>
		/// Assigning this = new TaxonomyContent() gives every field its default before one field is
		/// set, as a struct constructor has to.
		/// </summary>
		public TaxonomyContent(bool initialize)
		{
			this = new TaxonomyContent();
			// Default to category.
			taxonomy = "category";
		}
	}
	[XmlRpcMissingMapping(MappingAction.Ignore)]
	public struct Comment
	{
		public string content;
		public string author;
		public string author_url;
		public string author_email;
		public string status;
		public int comment_parent;
		public DateTime date_created_gmt;
		public string comment_id;
		public string parent;
		public string user_id;
		public DateTime dateCreated;
		public string link;
		public string post_id;
		public string post_title;
		public string author_ip;
		public string type;

		/// <summary>
		/// Same pattern: all fields are zeroed, then status is set so that new comments are created
		/// approved.
		/// </summary>
		public Comment(bool initialize)
		{
			this = new Comment();
			status = "approve";
		}
	}

	[XmlRpcMissingMapping(MappingAction.Ignore)]
	public struct NewPostContent
	{
		public string title;
		public string description;
		public string post_type;
		public DateTime dateCreated;
		public DateTime date_Created_gmt;
		public string[] categories;
		public string[] mt_keywords;
		public string mt_excerpt;
		public string mt_text_more;
		public string mt_allow_comments;
		public string mt_allow_pings;
		public string wp_slug;
		public string wp_password;
		public string wp_author_id;
		public string wp_author_display_name;
		public string post_status;
		public string wp_post_format;
		public bool sticky;
		public CustomField[] custom_fields;
		public Enclosure enclosure;
		public bool published;

		/// <summary>
		/// Array members get empty arrays rather than null, and new posts default to type post with
		/// comments and pings open.
		/// </summary>
		public NewPostContent(bool initialize)
		{
			this = new NewPostContent();
			categories = new string[] { };
			mt_keywords = new string[] { };
			custom_fields = new CustomField[] { };
			post_type = "post";
			mt_allow_comments = "open";
			mt_allow_pings = "open";
		}
	}

	[XmlRpcMissingMapping(MappingAction.Ignore)]
	public struct WordpressFile
	{
		public string name;
		public string type;
		public byte[] bits;
		public bool overwrite;
		public string url;

		/// <summary>
		/// Windows urlmon function that guesses a MIME type from a data buffer and returns it as a
		/// COM-allocated string pointer.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("urlmon.dll", EntryPoint = "FindMimeFromData", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		private static extern UInt32 FindMimeFromData(
			IntPtr pBC,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string pwzUrl,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] pBuffer,
			UInt32 cbSize,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)] string pwzMimeProposed,
			UInt32 dwMimeFlags,
			out IntPtr ppwzMimeOut,
			UInt32 dwReserverd
		);

		/// <summary>
		/// Passes at most the first 256 bytes to FindMimeFromData, reads the returned Unicode
		/// string and frees it with the COM allocator. Every "x-" is removed, so "image/x-png"
		/// becomes "image/png". Empty bits pass a size of 0, and any exception, including one from
		/// null bits, yields "unknown/unknown".
		/// </summary>
		internal string GetMimeType(WordpressFile wordpressImage)
		{
			byte[] bytes = wordpressImage.bits;
			try
			{
				IntPtr mimeTypePtr;
				FindMimeFromData(IntPtr.Zero, null, bytes, (UInt32)Math.Min(bytes.Length, 256), null, 0, out mimeTypePtr, 0);
				var mime = System.Runtime.InteropServices.Marshal.PtrToStringUni(mimeTypePtr);
				System.Runtime.InteropServices.Marshal.FreeCoTaskMem(mimeTypePtr);
				return mime.Replace("x-", string.Empty);
			}
			catch (Exception)
			{
				return "unknown/unknown";
			}
		}
	}

	/// <summary>
	/// The calls of WordPress's XML-RPC API that the migration and the cleanup use.
	/// </summary>
	public interface IWordpressXmlRpc
	{
		/// <summary>
		/// Each attribute names the remote method that the generated proxy calls; the C# name need
		/// not match, as with newImage for wp.uploadFile.
		/// </summary>
		[XmlRpcMethod("wp.uploadFile")]
		WordpressFile newImage(string blogid, string username, string password, WordpressFile theImage, bool overwrite);

		[XmlRpcMethod("wp.getMediaLibrary")]
		MediaItem[] getMediaLibrary(string blogid, string username, string password, MediaFilter filter);

		[XmlRpcMethod("metaWeblog.newPost")]
		string newPost(string blogid, string username, string password, NewPostContent content, bool publish);

		[XmlRpcMethod("metaWeblog.editPost")]
		bool editPost(string postid, string username, string password, NewPostContent content, bool publish);

		[XmlRpcMethod("wp.newComment")]
		int newComment(string blogid, string username, string password, int post_id, Comment comment);

		[XmlRpcMethod("wp.editComment")]
		bool editComment(string blogid, string username, string password, int comment_id, Comment comment);

		[XmlRpcMethod("wp.newTerm")]
		string newTerm(string blogid, string username, string password, TaxonomyContent content);

		[XmlRpcMethod("wp.getComments")]
		Comment[] getComments(string blogid, string username, string password, CommentFilter filter);

		[XmlRpcMethod("wp.deleteComment")]
		bool deleteComment(string blogid, string username, string password, int comment_id);

		[XmlRpcMethod("metaWeblog.getRecentPosts")]
		Post[] getRecentPosts(string blogid, string username, string password, int numberOfPosts);

		[XmlRpcMethod("wp.deletePost")]
		bool deletePost(string blogid, string username, string password, int post_id);

		[XmlRpcMethod("wp.getTerms")]
		Term[] getTerms(string blogid, string username, string password, string taxonomy, TermFilter filter);

		[XmlRpcMethod("wp.deleteTerm")]
		bool deleteTerm(string blogid, string username, string password, string taxonomy, int term_id);
	}

	/// <summary>
	/// number caps how many items come back; callers send parent_id as an empty string.
	/// </summary>
	[XmlRpcMissingMapping(MappingAction.Ignore)]
	public struct MediaFilter
	{
		public int offset;
		public int number;
		public string parent_id;
	}

	/// <summary>
	/// Only the ID and the link are read. CreatePost matches the link's file name, and Cleanup
	/// deletes by attachment_id.
	/// </summary>
	[XmlRpcMissingMapping(MappingAction.Ignore)]
	public struct MediaItem
	{
		public string attachment_id;
		public string link;
	}

	[XmlRpcMissingMapping(MappingAction.Ignore)]
	public struct CommentFilter
	{
		public int offset;
		public int number;
	}

	[XmlRpcMissingMapping(MappingAction.Ignore)]
	public struct TermFilter
	{
		public bool hide_empty;
		public int offset;
		public int number;
	}

	[XmlRpcMissingMapping(MappingAction.Ignore)]
	public struct Term
	{
		/// <summary>
		/// Both come back as strings; term_id is converted with Convert.ToInt32 before deletion,
		/// and name is used only for logging.
		/// </summary>
		public string term_id;
		public string name;
	}

	[XmlRpcMissingMapping(MappingAction.Ignore)]
	public struct CustomField
	{
	}

	[XmlRpcMissingMapping(MappingAction.Ignore)]
	public struct Enclosure
	{
	}

	/// <summary>
	/// A post as getRecentPosts returns it; only its id is read.
	/// </summary>
	[XmlRpcMissingMapping(MappingAction.Ignore)]
	public struct Post
	{
		public string postid;
	}
}
