/*
 * Copies blog posts read through a SharePointConnection into a WordPress site over XML-RPC, and
 * can also empty that site again. MigrateData drives the migration. It creates categories from the
 * post tags and fetches the media library once. Then, for each post, it reuses or uploads the
 * linked files, rewrites their URLs in the body, publishes the post and adds its comments. Links
 * between posts are rewritten in a last pass, because a post's new ID is known only after newPost
 * has run for it. Cleanup deletes comments, posts, media items and terms in turn, and all progress
 * and log output goes through the shared BackgroundWorker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using CookComputing.XmlRpc;
using ExportToWordpress.XMLRPC;
using MigrateSharePointToWordPress.Controls;
using MigrateSharePointToWordPress.Source;

namespace MigrateSharePointToWordPress.Destination
{
	public class WordPressConnection
	{
		/// <summary>
		/// Sent as the blogid argument of most calls; CreateCategories and
		/// ModifyLocalPostReferences pass other values in that position.
		/// </summary>
		const string BlogId = "blog_id";
		readonly Log _log;
		readonly SharePointConnection _source;
		readonly BackgroundWorker _worker;
		string _blogUrl;
		public string BlogUrl
		{
			get { return _blogUrl; }
			// Trailing slashes are trimmed so that appended paths such as "/xmlrpc.php" or "/?p="
			// get exactly one separator: "site//" becomes "site". Null stays null.
			set { _blogUrl = value != null ? value.TrimEnd('/') : null; }
		}
		readonly IWordpressXmlRpc _xmlRpcProxy;
		readonly CredentialData _credentials;

		public WordPressConnection(CredentialData credentialData, SharePointConnection source, BackgroundWorker worker)
		{
			_credentials = credentialData;
			_source = source;
			_worker = worker;

			BlogUrl = credentialData.Url;
			_log = new Log(worker);
			// The proxy is generated from the attributes on IWordpressXmlRpc. Its endpoint is
			// built from the already trimmed BlogUrl on the next line, so BlogUrl must be assigned
			// before it.
			_xmlRpcProxy = (IWordpressXmlRpc)XmlRpcProxyGen.Create(typeof(IWordpressXmlRpc));
			((XmlRpcClientProtocol)_xmlRpcProxy).Url = BlogUrl + "/xmlrpc.php";
		}

		/// <summary>
		/// Uploads each file resource of each post once. The Any check scans all posts, so once an
		/// upload sets AlreadyUploaded for a source URL, later resources with that URL are skipped.
		/// A skipped resource keeps its own AlreadyUploaded and DestinationUrl unchanged, so
		/// CreatePost still treats it as pending.
		/// </summary>
		public void UploadResources(List<BlogPost> blogPosts)
		{
			foreach (var post in blogPosts)
			{
				foreach (var localResource in post.LocalResources)
				{
					// Check whether any post already holds an uploaded resource with the same source URL
					if (blogPosts.Any(p => p.LocalResources.Any(resource => resource.SourceUrl == localResource.SourceUrl && resource.AlreadyUploaded)))
					{
						// Was already uploaded
						continue;
					}
					UploadResource(_xmlRpcProxy, localResource);
				}
			}
		}

		/// <summary>
		/// Downloads the bytes from the source, detects their MIME type and sends them with
		/// wp.uploadFile. On success the returned URL becomes DestinationUrl and AlreadyUploaded is
		/// set.
		/// </summary>
		public void UploadResource(IWordpressXmlRpc client, LocalResource localResource)
		{
			if (localResource.SourcePostId != 0)
			{
				// The resource is another post. Do not upload it, but set the destination ID later on. See ModifyLocalPostReferences().
				return;
			}

			var image = new WordpressFile
			{
				name = Path.GetFileName(localResource.SourceUrl),
				bits = _source.DownloadFile(localResource.SourceUrl),
				overwrite = false
			};
			image.type = image.GetMimeType(image);

			WordpressFile result;
			try
			{
				result = client.newImage(BlogId, _credentials.Username, _credentials.Password, image, false);
				localResource.DestinationUrl = result.url;
				localResource.AlreadyUploaded = true;
				_log.Verbose("Uploaded to: " + result.url);
			}
			catch (XmlRpcFaultException fex)
			{
				// A fault with this HResult is logged and swallowed, leaving DestinationUrl and
				// AlreadyUploaded unchanged so the caller goes on; any other fault is logged and
				// rethrown, which ends the run.
				if (fex.HResult == -2146232832)
				{
					_log.Error("Cannot upload the file '" + localResource.OriginalSourceUrl + "'. Allowing all filetypes with 'define('ALLOW_UNFILTERED_UPLOADS', true);' might help, but is a potential security risk!",fex);
				}
				else
				{
					_log.Error("Error: " + fex.Message,fex);
					throw;
				}
			}
		}
		
		public void MigrateData(List<BlogPost> blogPosts)
		{
			// Turns off the indeterminate progress state before the counted ProgressReport(i,
			// count) reports below.
			_worker.ReportProgress(new ProgressReport(ProgressReport.Indeterminate.Deactivate));

			CreateCategories(blogPosts);

			// Fetched once here and handed to every CreatePost call, which looks items up by file
			// name.
			var mediaItems = _xmlRpcProxy.getMediaLibrary(BlogId, _credentials.Username, _credentials.Password, new MediaFilter
			{
				offset = 0,
				number = 10000, // Has to be higher than the number of images on the blog
				parent_id = string.Empty
			});
			_worker.ReportProgress(new ProgressReport("Creating posts in Wordpress...") { Status = "Creating " + blogPosts.Count + " posts..." });
			for (int i = 0; i < blogPosts.Count; i++)
			{
				_worker.ReportProgress(new ProgressReport(i, blogPosts.Count));
				CreatePost(blogPosts[i], mediaItems);
			}

			// Create temporary post references to the new posts
			_log.Info("Updating local post references...");
			// Only posts that link to another post need this second pass. It must run after the
			// loop above, because it reads the DestinationId that CreatePost assigns to each post.
			var remainingPosts = blogPosts.Where(p => p.LocalResources.Any(r => r.SourcePostId != 0)).ToList();
			for (int i = 0; i < remainingPosts.Count; i++)
			{
				_worker.ReportProgress(new ProgressReport(i, remainingPosts.Count));
				ModifyLocalPostReferences(blogPosts, remainingPosts[i]);
			}

			_log.Info("Migration complete");
		}

		/// <summary>
		/// Resolves each pending file resource to a destination URL, first by file name in the
		/// media library and otherwise by uploading it, then publishes the post and adds its
		/// comments.
		/// </summary>
		void CreatePost(BlogPost blogPost, MediaItem[] mediaItems)
		{
			// Links to other posts stay in the body until ModifyLocalPostReferences rewrites them.
			foreach (var localResource in blogPost.LocalResources.Where(r => r.AlreadyUploaded == false && r.SourcePostId == 0))
			{
				var fileName = Path.GetFileName(localResource.OriginalSourceUrl);
				// The first library item with the same file name is reused. MediaItem is a
				// struct, so "not found" is a default value with a null link, not a null
				// reference.
				var mediaItem = mediaItems.FirstOrDefault(i => Path.GetFileName(i.link) == fileName);
				if (!String.IsNullOrEmpty(mediaItem.link))
				{
					_log.Verbose(fileName + " already exists at the Destination.");
					localResource.DestinationUrl = mediaItem.link;
					localResource.AlreadyUploaded = true;
				}
				else
				{
					UploadResource(_xmlRpcProxy, localResource);
				}
				// After a swallowed upload fault DestinationUrl is null, and the link keeps its
				// source URL.
				blogPost.Body = blogPost.Body.Replace(localResource.OriginalSourceUrl, localResource.DestinationUrl ?? localResource.OriginalSourceUrl);
			}

			NewPostContent wpPost = blogPost.GetPostContent();
			// newPost returns the new ID as a string, and int.Parse throws if it is not numeric.
			// AddComments needs this ID, so it has to run afterwards.
			blogPost.DestinationId = int.Parse(_xmlRpcProxy.newPost(BlogId, _credentials.Username, _credentials.Password, wpPost, true));

			AddComments(blogPost);
		}

		/// <summary>
		/// Each comment is created as approved (Comment(true) sets the status) and attached to the
		/// post's DestinationId. It is then edited to carry its original creation time.
		/// </summary>
		void AddComments(BlogPost blogPost)
		{
			foreach (var spComment in blogPost.Comments)
			{
				// Create structure
				Comment wpComment;
				try
				{
					wpComment = new Comment(true)
					{
						comment_parent = 0,
						content = spComment.Body,
						author = spComment.Title,
						author_url = spComment.CommentUrl,
						author_email = spComment.EMail
					};

					// The returned ID is stored on the source comment and is the target of the
					// edit below.
					spComment.DestinationId = _xmlRpcProxy.newComment(BlogId, _credentials.Username, _credentials.Password, blogPost.DestinationId, wpComment);
					
					// Set the creation date afterwards with a separate edit
					wpComment.date_created_gmt = spComment.Created;
					_xmlRpcProxy.editComment(BlogId, _credentials.Username, _credentials.Password, spComment.DestinationId, wpComment);
				}
				catch (XmlRpcFaultException fex)
				{
					// A fault with this HResult skips only this comment; any other fault aborts
					// the migration.
					if (fex.HResult == -2146232832)
					{
						_log.Verbose("Duplicate comment on post '" + blogPost.Title);
					}else{	
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Collects the distinct tags of all posts in first-seen order and creates one term for
		/// each. For example, tags {a, b} and {b, c} give a, b, c. TaxonomyContent(true) makes each
		/// term a category, and ToSlug derives its slug.
		/// </summary>
		void CreateCategories(List<BlogPost> blogPosts)
		{
			_log.Info("Creating categories...");
			var categories = new List<string>();
			foreach (var post in blogPosts)
			{
				foreach (var category in post.Tags.Where(category => !categories.Contains(category)))
				{
					categories.Add(category);
				}
			}
			for (int i = 0; i < categories.Count; i++)
			{
				_worker.ReportProgress(new ProgressReport(i, categories.Count));
				var tax = new TaxonomyContent(true)
				{
					name = categories[i],
					slug = categories[i].ToSlug()
				};
				try
				{
					_xmlRpcProxy.newTerm("1", _credentials.Username, _credentials.Password, tax);
				}
				catch (XmlRpcFaultException fex)
				{
					// Faults with this HResult are ignored so the loop goes on with the next
					// category; others are rethrown.
					if (fex.HResult == -2146232832)
					{
					}else{
						throw;
					}
				}
			}
		}

		/// <summary>
		/// For each resource that points to another post, replaces its old URL in the body with
		/// BlogUrl/?p=ID, e.g. BlogUrl/?p=42 for DestinationId 42. The whole post is then sent
		/// again with editPost, so a post that links to two posts is edited twice.
		/// </summary>
		void ModifyLocalPostReferences(List<BlogPost> blogPosts, BlogPost blogPost)
		{
			foreach (var resource in blogPost.LocalResources)
			{
				if (resource.SourcePostId == 0) continue;
				// SourcePostId is the linked post's old ID. SingleOrDefault throws if more than one
				// post matches.
				var remoteBlogPost = blogPosts.SingleOrDefault(p => p.ID == resource.SourcePostId);
				if (remoteBlogPost == null)
				{
					_log.Error("A post with the old ID " + resource.SourcePostId + " could not be found", null);
					continue;
				}
				
				blogPost.Body = blogPost.Body.Replace(resource.OriginalSourceUrl, BlogUrl + "/?p=" + remoteBlogPost.DestinationId);
				NewPostContent postContent = blogPost.GetPostContent();
				_xmlRpcProxy.editPost(blogPost.DestinationId.ToString(), _credentials.Username, _credentials.Password, postContent, true);
			}
		}


		/// <summary>
		/// Deletes comments, posts, media items, categories and tags in that order. cleanupCount
		/// caps how many of each kind are fetched, so any items past it remain on the site.
		/// </summary>
		internal void Cleanup(int cleanupCount)
		{
			// Get comments
			var comments = _xmlRpcProxy.getComments(BlogId, _credentials.Username, _credentials.Password, new CommentFilter
			{
				offset = 0,
				number = cleanupCount
			});
			_worker.ReportProgress(new ProgressReport("Deleting all comments...") { Status = "Deleting " + comments.Length + " comments..." });
			for (int i = 0; i < comments.Length; i++)
			{
				_worker.ReportProgress(new ProgressReport(i, comments.Length));
				var id = Convert.ToInt32(comments[i].comment_id);
				_log.Verbose("Deleting Comment with ID " + id);

				// For some reason, WordPress doesn't delete the first comment deletion request, but successfully deletes the second one
				_xmlRpcProxy.deleteComment(BlogId, _credentials.Username, _credentials.Password, id);
				_xmlRpcProxy.deleteComment(BlogId, _credentials.Username, _credentials.Password, id);
			}

			// Get posts
			var posts = _xmlRpcProxy.getRecentPosts(BlogId, _credentials.Username, _credentials.Password, cleanupCount);
			_worker.ReportProgress(new ProgressReport("Deleting all posts...") { Status = "Deleting " + posts.Length + " posts..." });
			for (int i = 0; i < posts.Length; i++)
			{
				_worker.ReportProgress(new ProgressReport(i, posts.Length));
				var id = Convert.ToInt32(posts[i].postid);
				_log.Verbose("Deleting post with ID " + id);

				// For some reason, WordPress doesn't delete the first post deletion request, but successfully deletes the second one
				_xmlRpcProxy.deletePost(BlogId, _credentials.Username, _credentials.Password, id);
				_xmlRpcProxy.deletePost(BlogId, _credentials.Username, _credentials.Password, id);
			}

			// Get Mediaitems
			var mediaItems = _xmlRpcProxy.getMediaLibrary(BlogId, _credentials.Username, _credentials.Password, new MediaFilter
			{
				offset = 0,
				number = cleanupCount,
				parent_id = string.Empty
			});
			_worker.ReportProgress(new ProgressReport("Deleting all media items...") { Status = "Deleting " + mediaItems.Length + " media items..." });
			for (int i = 0; i < mediaItems.Length; i++)
			{
				_worker.ReportProgress(new ProgressReport(i, mediaItems.Length));
				// Media items are attachments, so they are deleted through deletePost using their
				// attachment_id.
				var id = Convert.ToInt32(mediaItems[i].attachment_id);
				_log.Verbose("Deleting media item with ID " + id);

				_xmlRpcProxy.deletePost(BlogId, _credentials.Username, _credentials.Password, id);
			}

			// Get Categories
			DeleteTerms(cleanupCount, "category");
			DeleteTerms(cleanupCount, "post_tag");

			_worker.ReportProgress(new ProgressReport(ProgressReport.Indeterminate.Deactivate) { Output = "Done cleaning up." });
		}

		/// <summary>
		/// Fetches up to cleanupCount terms of one taxonomy, including unused ones since hide_empty
		/// is false, and deletes each by its numeric term_id.
		/// </summary>
		private void DeleteTerms(int cleanupCount, string taxonomyType)
		{
			var terms = _xmlRpcProxy.getTerms(BlogId, _credentials.Username, _credentials.Password, taxonomyType, new TermFilter
			{
				hide_empty = false,
				offset = 0,
				number = cleanupCount
			});
			_worker.ReportProgress(new ProgressReport("Deleting all " + taxonomyType + "...") { Status = "Deleting " + terms.Length + " " + taxonomyType });

			int i = 0;
			while (i < terms.Length)
			{
				_worker.ReportProgress(new ProgressReport(i, terms.Length));
				Term term = terms[i];
				string termId = term.term_id;

				if (taxonomyType == "category" && termId == "1")
				{
					// Category "Uncategorized" cannot be deleted
					_log.Verbose("Skipping category 'Uncategorized'");
				}
				else
				{
					_log.Verbose("Deleting media item with name '" + term.name + "' and term_id " + termId);
					// Convert.ToInt32 throws on a non-numeric term_id, which ends the cleanup.
					_xmlRpcProxy.deleteTerm(BlogId, _credentials.Username, _credentials.Password, taxonomyType, Convert.ToInt32(termId));
				}
				i++;
			}
		}
	}
}
