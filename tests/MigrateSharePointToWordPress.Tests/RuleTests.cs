/*
 * Checks single rules of the migration classes: parsing lookup values, slugs, progress
 * percentages, how a BlogPost reads its row, and how resources are resolved and kept once. The
 * last three tests run the connections against the test servers to check their failure cases,
 * paging, replace strings and reports for links that cannot be migrated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MigrateSharePointToWordPress.Destination;
using MigrateSharePointToWordPress.Source;
using Xunit;
using static MigrateSharePointToWordPress.Tests.Servers;

namespace MigrateSharePointToWordPress.Tests
{
    public class RuleTests
    {
        [Fact]
        public void LookupValuesAndSlugs()
        {
            // Lookup values read as id;#value: GetLookupId gives the number, 12 here, or 0 for an
            // empty value, and a multi-value lookup keeps only the values.
            Assert.Equal(12, "12;#News".GetLookupId());
            Assert.Equal(0, "".GetLookupId());
            Assert.Equal(new[] { "A", "B" }, "1;#A;#2;#B".GetLookupValues());
            Assert.Equal("MyFirstPost", "My First Post".ToSlug());
        }

        [Fact]
        public void ProgressIsCappedTruncatedAndNeedsATotal()
        {
            // A percentage is done over total, capped at 100 and cut down rather than rounded: 5
            // of 3 gives 100, and 1 of 3 gives 33.
            Assert.Equal(100, new ProgressReport(5, 3).Percentage);
            Assert.Equal(33, new ProgressReport(1, 3).Percentage);
            Assert.False(new ProgressReport(0, 0).IsPercentage);
        }

        [Fact]
        public void BlogPostTakesCategoriesAndArchiveUrlFromItsRow()
        {
            // ows_Categories wins over ows_PostCategory, which only counts once the former is
            // removed. The archive URL joins the blog path, the date as yyyy/MM/dd and
            // ows_BlogTitleForUrl, and is null without that title; both dates here fall on one
            // day, so either may feed the path.
            var row = XElement.Parse("<row ows_ID='7' ows_Title='T' ows_Body='B' ows_Categories='1;#News' ows_PostCategory='2;#Tech' ows_Created='2012-03-05 10:00:00' ows_PublishedDate='2012-03-05 10:00:00' ows_BlogTitleForUrl='Hello' />");
            var post = new BlogPost(row, "/blog", new Dictionary<string, string>());
            Assert.Equal(new[] { "News" }, post.Tags);
            Assert.Equal("/blog/archive/2012/03/05/Hello.aspx", post.EbeUrl);

            row.Attribute("ows_Categories").Remove();
            row.Attribute("ows_BlogTitleForUrl").Remove();
            post = new BlogPost(row, "/blog", new Dictionary<string, string>());
            Assert.Equal(new[] { "Tech" }, post.Tags);
            Assert.Null(post.EbeUrl);
        }

        [Fact]
        public void ResourcesAreResolvedAgainstTheBlogAndKeptOnce()
        {
            // A site-relative link is resolved against the blog's host and its escapes decoded, so
            // %20 becomes a space.
            Assert.Equal("http://sp/blog/Lists/My Photos/a.png", new LocalResource("http://sp/blog", "/blog/Lists/My%20Photos/a.png").SourceUrl);

            var post = new BlogPost();
            // The repeated a.png is dropped, and so is /blog/b.png after its absolute form, since
            // both name one file; the two resources left report site-relative URLs.
            post.AddResource(new LocalResource("http://sp/blog", "/blog/a.png"));
            post.AddResource(new LocalResource("http://sp/blog", "/blog/a.png"));
            post.AddResource(new LocalResource("http://sp/blog", "http://sp/blog/b.png"));
            post.AddResource(new LocalResource("http://sp/blog", "/blog/b.png"));
            Assert.Equal(new[] { "/blog/a.png", "/blog/b.png" }, post.LocalResources.Select(r => r.OriginalSourceUrl));
        }

        [Fact]
        public void SharePointConnectionNeedsTheBlogListsAndAConnection()
        {
            var worker = Worker(new List<ProgressReport>());
            // Connect must fail on a site without the blog's lists, and GetData must fail before
            // Connect has run.
            Assert.Throws<InvalidOperationException>(() => new SharePointConnection(SourceCredentials("team"), worker).Connect());
            Assert.Throws<InvalidOperationException>(() => new SharePointConnection(SourceCredentials(), worker).GetData());
        }

        [Fact]
        public void GetDataReadsEveryPageAppliesReplaceStringsAndFindsLocalLinks()
        {
            var replaceStrings = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "replacestrings.txt");
            // Pairs are written as from;#to. The last two lines form no pair, and reading must
            // still succeed with them present, while the two valid pairs chain, so "new blog" can
            // end as "migrated blog".
            File.WriteAllLines(replaceStrings, new[] { "new blog;#old blog", "old blog;#migrated blog", "no pair here", "a;#b;#c" });
            List<BlogPost> posts;
            try
            {
                var source = new SharePointConnection(SourceCredentials(), Worker(new List<ProgressReport>()));
                source.Connect();
                posts = source.GetData();
            }
            finally
            {
                File.Delete(replaceStrings);
            }

            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, posts.Select(p => p.ID));
            Assert.Equal("<p>Welcome to the migrated blog.</p>", posts[0].Body);
            // Local links are made absolute, and links to posts are tied to the target's ID: post
            // 3 links to post 1 and post 4 to post 2.
            Assert.Equal(SharePointUrl + "/blog/Lists/Photos/image.png", posts[1].LocalResources.Single().SourceUrl);
            Assert.Equal(1, posts[2].LocalResources.Single().SourcePostId);
            Assert.Equal(2, posts[3].LocalResources.Single().SourcePostId);
        }

        [Fact]
        public void MigrationSkipsAnExistingCategoryAndReportsALinkToAPostNotMigratedOrAFileRefused()
        {
            var reports = new List<ProgressReport>();
            var worker = Worker(reports);
            // The tag names a category WordPress already has, and the links point at post 99,
            // which is not being migrated, and at a page expected to be refused as an upload.
            var post = new BlogPost { Title = "Orphan link", Body = "<a href=\"/blog/Lists/Posts/Post.aspx?Id=99\">gone</a> <a href=\"/blog/SitePages/Home.aspx\">home</a>", Tags = new List<string> { "Uncategorized" }, Published = new DateTime(2013, 1, 1) };
            post.AddResource(new LocalResource(SourceCredentials().Url, "/blog/Lists/Posts/Post.aspx?Id=99") { SourcePostId = 99 });
            post.AddResource(new LocalResource(SourceCredentials().Url, "/blog/SitePages/Home.aspx"));

            new WordPressConnection(DestinationCredentials, new SharePointConnection(SourceCredentials(), worker), worker).MigrateData(new List<BlogPost> { post });

            Assert.Contains(reports, r => r.Output == "A post with the old ID 99 could not be found");
            Assert.Contains(reports, r => r.Output != null && r.Output.StartsWith("Cannot upload the file '/blog/SitePages/Home.aspx'"));
            // The refused link keeps its original href, and neither problem stops the run: the
            // completion message comes last and the post gets a WordPress id.
            Assert.Contains("href=\"/blog/SitePages/Home.aspx\"", post.Body);
            Assert.Equal("Migration complete", reports.Last().Output);
            Assert.NotEqual(0, post.DestinationId);
        }
    }
}
