/*
 * Checks ProjectsViewModel.ExtractCommentsAndGeometry, which turns a project's JSON into a list of
 * pairs keyed by comment text. Each pair holds its thread's title, geometry JSON and id. Projects
 * are fetched raw from the platform's streaming projects endpoint with the static base URL and
 * key, and one project is written inline. A list keeps equal texts from different threads, and a
 * project with no comment threads gives an empty list.
 */
using MelroNor;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MelroNor.Tests
{
    /// <summary>
    /// Projects: the comments read from a project as the platform sends it. The project's
    /// features (CheckProjectForFeatures) can't be read here: that method shows dialogs.
    /// </summary>
    [Collection("Platform")]
    public class ProjectsTests
    {
        private static async Task<string> GetProject(string projectId)
        {
            // A new client for each call, disposed when the method returns.
            using var client = new HttpClient();
            // The key goes in the query string; if the request is refused, GetStringAsync throws
            // and the test fails.
            return await client.GetStringAsync($"{LogInWindowViewModel.BaseURL}/streaming/v1/projects/{projectId}?dorlavan_api_key={LogInWindowViewModel.ApiStreamToken}");
        }

        /// <summary>The thread's title, geometry and id stored for the single comment of that text.</summary>
        private static (string, string, string) Comment(List<KeyValuePair<string, (string, string, string)>> comments, string text)
        {
            // Single fails on a missing or repeated text, so the tests look up only texts that
            // occur once.
            return comments.Single(c => c.Key == text).Value;
        }

        [Fact]
        public async Task CommentsAreKeyedByTextWithTheirThreadsTitleGeometryAndId()
        {
            string project = await GetProject("6f0c2b8e-3a1d-4e5f-9b7c-1d2e3f4a5b6c");

            var comments = ProjectsViewModel.ExtractCommentsAndGeometry(project);

            // Three comments in all, across the project's threads.
            Assert.Equal(3, comments.Count);
            var (title, geometry, id) = Comment(comments, "Structure visible since spring.");
            Assert.Equal("New parking structure", title);
            // The geometry is kept as JSON text, so it is parsed to read its type.
            Assert.Equal("Point", (string)JObject.Parse(geometry)["type"]);
            Assert.Equal("a81f3c9e-5b2d-4c7a-8e1f-0d9c8b7a6e54", id);
            // Two comments from one thread carry the same tuple, because each comment repeats its
            // thread's title, geometry and id.
            Assert.Equal(Comment(comments, "Pond outline traced from the latest image."), Comment(comments, "Second pond is dry."));
            Assert.Equal("2 Retention ponds", Comment(comments, "Second pond is dry.").Item1);
        }

        [Fact]
        public void TheSameCommentTextInTwoThreadsKeepsBoth()
        {
            // Two threads with different ids, titles and points, each holding one comment with the
            // same text.
            string project = @"{ ""comment_threads"": [
                { ""id"": ""thread-one-0001"", ""title"": ""North gate"", ""geometry"": { ""type"": ""Point"", ""coordinates"": [-105.1, 39.95] },
                  ""comments"": [ { ""comment"": ""Checked."" } ] },
                { ""id"": ""thread-two-0002"", ""title"": ""South gate"", ""geometry"": { ""type"": ""Point"", ""coordinates"": [-105.0, 39.91] },
                  ""comments"": [ { ""comment"": ""Checked."" } ] } ] }";

            var comments = ProjectsViewModel.ExtractCommentsAndGeometry(project);

            // Both entries survive, in the order their threads appear in the JSON.
            Assert.Equal(new[] { "North gate", "South gate" }, comments.Select(c => c.Value.Item1));
            Assert.All(comments, c => Assert.Equal("Checked.", c.Key));
        }

        [Fact]
        public async Task AProjectWithoutCommentThreadsGivesNone()
        {
            string project = await GetProject("0a9b8c7d-6e5f-4a3b-2c1d-0e9f8a7b6c5d");

            Assert.Empty(ProjectsViewModel.ExtractCommentsAndGeometry(project));
        }
    }
}
