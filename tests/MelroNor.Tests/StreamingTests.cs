using System.Text.RegularExpressions;
using MelroNor;
using Xunit;

namespace MelroNor.Tests
{
    /// <summary>
    /// Projects: the footprint extents ImageStream fetches by legacy id from the streaming WFS, in
    /// chunks of 25 ids, for the images of a project being loaded.
    /// </summary>
    [Collection("Platform")]
    public class StreamingTests
    {
        private readonly PlatformFixture _platform;

        public StreamingTests(PlatformFixture platform)
        {
            _platform = platform;
        }

        private static Task<Dictionary<string, string[]>> Extents(IEnumerable<string> ids)
        {
            return ImageStream.GetFootprintExtentsByLegacyIds(LogInWindowViewModel.BaseURL, LogInWindowViewModel.ApiStreamToken, ids);
        }

        /// <summary>The decoded query of each WFS request sent since the log held <paramref name="from"/> entries.</summary>
        private List<string> WfsRequestsSince(int from)
        {
            return _platform.Server.Requests.Skip(from)
                .Where(r => r.Contains("/streaming/v1/ogc/wfs"))
                .Select(Uri.UnescapeDataString)
                .ToList();
        }

        private static List<string> Fillers(string prefix, int count)
        {
            return Enumerable.Range(0, count).Select(i => $"{prefix}-{i:00}").ToList();
        }

        [Fact]
        public async Task ExtentsComeByLegacyId()
        {
            var extents = await Extents(new[] { "10300100F1A2B301", "10400100C3D4E502", "no-such-id" });

            Assert.Equal(new[] { "10300100F1A2B301", "10400100C3D4E502" }, extents.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "-105.1", "39.94", "-105.08", "39.96" }, extents["10300100F1A2B301"]);
        }

        [Fact]
        public async Task IdsGoOnceEachInChunksOf25WithQuotesDoubled()
        {
            var ids = new List<string> { "10300100F1A2B301", "o'id", " ", "", null, "10300100F1A2B301" };
            ids.AddRange(Fillers("chunk", 57));
            ids.Add("10500100A9B8C703");
            int from = _platform.Server.Requests.Count;

            var extents = await Extents(ids);

            List<string> requests = WfsRequestsSince(from);
            Assert.All(requests, r => Assert.StartsWith("POST ", r));
            Assert.Equal(new[] { 25, 25, 10 }, requests.Select(r => Regex.Matches(r, "'(?:[^']|'')*'").Count));
            Assert.Contains("IN ('10300100F1A2B301','o''id','chunk-00',", requests[0]);
            // The chunk holding the quote was read, and so was the last one.
            Assert.Equal(new[] { "10300100F1A2B301", "10500100A9B8C703" }, extents.Keys.OrderBy(k => k));
        }

        [Fact]
        public async Task AFailingChunkIsSkippedAndLaterChunksStillRun()
        {
            // The ids go into the query unencoded, so an '&' cuts the first chunk's filter short
            // and the platform refuses it (400).
            var ids = new List<string> { "10300100F1A2B301", "bad&id" };
            ids.AddRange(Fillers("skip", 23));
            ids.Add("10400100C3D4E502");
            int from = _platform.Server.Requests.Count;

            var extents = await Extents(ids);

            Assert.Equal(2, WfsRequestsSince(from).Count);
            Assert.Equal(new[] { "10400100C3D4E502" }, extents.Keys);
        }

        [Fact]
        public async Task NoIdsSendNothing()
        {
            int from = _platform.Server.Requests.Count;

            Assert.Empty(await Extents(null));
            Assert.Empty(await Extents(new[] { " ", "" }));
            Assert.Empty(WfsRequestsSince(from));
        }
    }
}
