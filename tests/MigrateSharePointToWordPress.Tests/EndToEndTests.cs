/*
 * Runs the migration end to end against the SharePoint list server and the WordPress that Servers
 * addresses. It then checks the result through WordPress's REST routes, direct SQL and
 * byte-for-byte downloads. The tests share one blog that is not reset first, so they look posts up
 * by the ids a run returned or compare counts before and after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MigrateSharePointToWordPress.Controls;
using MigrateSharePointToWordPress.Destination;
using MigrateSharePointToWordPress.Source;
using Xunit;
using static MigrateSharePointToWordPress.Tests.Servers;

namespace MigrateSharePointToWordPress.Tests
{
    public class EndToEndTests
    {
        [Fact]
        public void StartMigrationMovesPostsCommentsFilesAndLinks()
        {
            var reports = new List<ProgressReport>();
            // Migrate hands back the source posts with DestinationId filled in, and every later
            // REST lookup goes through those ids.
            var posts = Migrate(SourceCredentials(), Worker(reports));

            Assert.Contains(reports, r => r.Output == "Migration complete");
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, posts.Select(p => p.ID));
            // Maps category id to name, so that categories can be compared as names; per_page=100
            // fetches them in one request while there are at most 100.
            var categories = ((object[])Rest("/wp/v2/categories&per_page=100")).Cast<dynamic>().ToDictionary(c => (int)c["id"], c => (string)c["name"]);
            var migrated = posts.Select(p => Rest("/wp/v2/posts/" + p.DestinationId)).ToList();
            // Title, WordPress date and categories for each post, in source order. The categories
            // are sorted names joined by spaces, so Linking post's two ids must give "News Tech"
            // whatever order WordPress lists them in.
            var expected = new[]
            {
                ("First post", "2012-03-05T10:15:00", "News"),
                ("Picture post", "2012-04-01T09:00:00", "Tech"),
                ("Linking post", "2012-05-01T12:30:00", "News Tech"),
                ("Archive link", "2012-06-01T08:00:00", "Tech"),
                ("Empty post", "2012-07-01T08:00:00", "News"),
            };
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Equal(expected[i].Item1, (string)migrated[i]["title"]["rendered"]);
                Assert.Equal(expected[i].Item2, (string)migrated[i]["date"]);
                Assert.Equal(expected[i].Item3, string.Join(" ", ((object[])migrated[i]["categories"]).Select(id => categories[(int)id]).OrderBy(n => n)));
            }

            // The first and third posts must each have exactly one comment, since Single throws
            // otherwise, with author and date carried over.
            var comments = new[] { posts[0], posts[2] }.Select(p => ((object[])Rest("/wp/v2/comments&post=" + p.DestinationId)).Cast<dynamic>().Single())
                .Select(c => (string)c["author_name"] + " " + (string)c["date"]);
            Assert.Equal(new[] { "Alice 2012-03-06T08:00:00", "Bob 2012-05-02T09:30:00" }, comments);

            // The first src in Picture post must point under the uploads folder and serve the same
            // bytes as the SharePoint file, so the image was copied, not just relinked.
            var image = Regex.Match((string)migrated[1]["content"]["rendered"], "src=\"([^\"]+)\"").Groups[1].Value;
            Assert.StartsWith(WordPressUrl + "/wp-content/uploads/", image);
            Assert.Equal(Download(SharePointUrl + "/blog/Lists/Photos/image.png"), Download(image));

            // Links between posts must become WordPress ?p= links to the target's new id: Linking
            // post points at First post, and Archive link at Picture post.
            Assert.Contains("href=\"" + WordPressUrl + "/?p=" + posts[0].DestinationId + "\"", (string)migrated[2]["content"]["rendered"]);
            Assert.Contains("href=\"" + WordPressUrl + "/?p=" + posts[1].DestinationId + "\"", (string)migrated[3]["content"]["rendered"]);

            // A second run, with two older uploads named image.png in the library.
            Sql("INSERT INTO wp_posts (post_type, post_status, guid, post_title, post_content, post_excerpt, to_ping, pinged, post_content_filtered) "
                + "SELECT 'attachment', 'inherit', CONCAT(option_value, '/wp-content/uploads/', year, '/01/image.png'), 'image', '', '', '', '', '' "
                + "FROM wp_options, (SELECT '2019' AS year UNION SELECT '2020') AS years WHERE option_name = 'siteurl'");
            // Passes as long as the second run finishes without throwing; nothing it writes is
            // checked.
            Migrate(SourceCredentials(), Worker(reports));
        }

        [Fact]
        public void StartMigrationWithoutSourceUrlStopsBeforeWritingToWordPress()
        {
            // An empty source URL must fail before anything is written, so the wp_posts row count,
            // which Sql returns as a one-element array, must not change.
            var postsBefore = Sql("SELECT COUNT(*) FROM wp_posts");
            Assert.ThrowsAny<Exception>(() => Migrate(new CredentialData { Url = "" }, Worker(new List<ProgressReport>())));
            Assert.Equal(postsBefore, Sql("SELECT COUNT(*) FROM wp_posts"));
        }

        [Fact]
        public void DeleteWordPressContentEmptiesTheBlog()
        {
            var reports = new List<ProgressReport>();
            var worker = Worker(reports);
            Migrate(SourceCredentials(), worker);
            Assert.NotEmpty(Sql("SELECT comment_ID FROM wp_comments"));

            new WordPressConnection(DestinationCredentials, null, worker).Cleanup(1000);

            // Sql reads the tables directly, trashed rows included, so these checks need items
            // deleted rather than trashed; Uncategorized is expected to remain.
            Assert.Empty(Sql("SELECT comment_ID FROM wp_comments"));
            Assert.Empty(Sql("SELECT ID FROM wp_posts WHERE post_type IN ('post', 'attachment')"));
            Assert.Equal(new[] { "Uncategorized" }, Sql("SELECT name FROM wp_terms JOIN wp_term_taxonomy USING (term_id) WHERE taxonomy = 'category'"));
            Assert.Empty(Sql("SELECT name FROM wp_terms JOIN wp_term_taxonomy USING (term_id) WHERE taxonomy = 'post_tag'"));
            Assert.Equal("Done cleaning up.", reports.Last().Output);
        }

        [Fact]
        public void UploadResourcesSendsEachLinkedFileOnce()
        {
            var worker = Worker(new List<ProgressReport>());
            var source = new SharePointConnection(SourceCredentials(), worker);
            // Two posts carry the same image, and the third carries a link to post 1, marked by
            // SourcePostId 1 against 0 for the files.
            var posts = new[] { "/blog/Lists/Photos/shared.png", "/blog/Lists/Photos/shared.png", "/blog/Lists/Posts/Post.aspx?Id=1" }.Select(url =>
            {
                var post = new BlogPost();
                post.AddResource(new LocalResource(source.BlogUrl, url) { SourcePostId = url.Contains("Id=") ? 1 : 0 });
                return post;
            }).ToList();

            new WordPressConnection(DestinationCredentials, source, worker).UploadResources(posts);

            var uploaded = ((object[])Rest("/wp/v2/media&per_page=100")).Select(m => (string)((dynamic)m)["source_url"]).ToList();
            // Exactly one media file ends in shared.png, so the image shared by two posts was
            // uploaded once, with the original's bytes.
            Assert.Equal(new[] { "shared.png" }, uploaded.Where(url => url.Contains("shared")).Select(url => url.Substring(url.LastIndexOf('/') + 1)));
            Assert.Equal(Download(SharePointUrl + "/blog/Lists/Photos/shared.png"), Download(uploaded.Single(url => url.Contains("shared"))));
            Assert.DoesNotContain(uploaded, url => url.Contains("Post"));
            // The post link neither becomes media nor counts as uploaded.
            Assert.False(posts[2].LocalResources.Single().AlreadyUploaded);
        }
    }
}
