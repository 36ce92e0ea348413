using ArcGIS.Desktop.Mapping;
using ImageryPlatform;
using MelroNor;
using Xunit;

namespace MelroNor.Tests
{
    /// <summary>
    /// The imagery platform replacement on 127.0.0.1, with the add-in pointed at it and logged in
    /// as a login leaves it: BaseURL, JWTAcctURL and the api key of the enhanced-enabled user.
    /// </summary>
    public sealed class PlatformFixture : IDisposable
    {
        public const string ApiKey = "dk-analyst-plugin-0001";

        public PlatformFixture()
        {
            Server = ImageryPlatformServer.Start();
            LogInWindowViewModel.BaseURL = Server.BaseUrl;
            LogInWindowViewModel.JWTAcctURL = Server.BaseUrl;
            LogInWindowViewModel.ApiStreamToken = ApiKey;
        }

        public ImageryPlatformServer Server { get; }

        public void Dispose() => Server.Dispose();
    }

    [CollectionDefinition("Platform")]
    public class PlatformCollection : ICollectionFixture<PlatformFixture>
    {
    }

    public static class TestMap
    {
        /// <summary>Opens a new empty map in the active map view, as the host does for a new project.</summary>
        public static Map Open()
        {
            MapView.Active = new MapView(MapFactory.Instance.CreateMap("Map"));
            return MapView.Active.Map;
        }
    }
}
