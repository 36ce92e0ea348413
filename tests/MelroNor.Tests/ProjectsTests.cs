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
            using var client = new HttpClient();
            return await client.GetStringAsync($"{LogInWindowViewModel.BaseURL}/streaming/v1/projects/{projectId}?dorlavan_api_key={LogInWindowViewModel.ApiStreamToken}");
        }

        [Fact]
        public async Task CommentsAreKeyedByTextWithTheirThreadsTitleGeometryAndId()
        {
            string project = await GetProject("6f0c2b8e-3a1d-4e5f-9b7c-1d2e3f4a5b6c");

            var comments = ProjectsViewModel.ExtractCommentsAndGeometry(project);

            Assert.Equal(3, comments.Count);
            var (title, geometry, id) = comments["Structure visible since spring."];
            Assert.Equal("New parking structure", title);
            Assert.Equal("Point", (string)JObject.Parse(geometry)["type"]);
            Assert.Equal("a81f3c9e-5b2d-4c7a-8e1f-0d9c8b7a6e54", id);
            Assert.Equal(comments["Pond outline traced from the latest image."], comments["Second pond is dry."]);
            Assert.Equal("2 Retention ponds", comments["Second pond is dry."].Item1);
        }

        [Fact]
        public async Task AProjectWithoutCommentThreadsGivesNone()
        {
            string project = await GetProject("0a9b8c7d-6e5f-4a3b-2c1d-0e9f8a7b6c5d");

            Assert.Empty(ProjectsViewModel.ExtractCommentsAndGeometry(project));
        }
    }
}
