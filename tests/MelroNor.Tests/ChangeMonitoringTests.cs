using ArcGIS.Desktop.Mapping;
using MelroNor;
using Xunit;

namespace MelroNor.Tests
{
    /// <summary>
    /// Change monitoring: what runs here of it. The panel's view model can't be created without WPF
    /// (it initializes an ImageSource field), and the identify tool's click and Module1.Callpcmapi
    /// show message boxes, so only the group lookup and the identify tool's scale gate are tested.
    /// </summary>
    [Collection("Platform")]
    public class ChangeMonitoringTests
    {
        [Fact]
        public void GroupLookupFindsTheLastGroupOfExactlyThatNameAtAnyDepth()
        {
            TestMap.Open();
            GroupLayer top = Module1.CreateGroupLayer("CM 2023");
            GroupLayer outer = Module1.CreateGroupLayer("Projects");
            GroupLayer nested = Module1.CreateInnerGroupLayer(outer, "CM 2023");

            Assert.Same(top, PCMCustomControlViewModel.GetPCMGroupLayer("CM 2023"));
            Assert.Null(PCMCustomControlViewModel.GetPCMGroupLayer("CM 2023 Imagery"));

            MapView.Active.Map.RemoveLayer(top);
            Assert.Same(nested, PCMCustomControlViewModel.GetPCMGroupLayer("CM 2023"));
        }

        [Fact]
        public void IdentifyRunsOnlyAtOneTo100000OrCloser()
        {
            TestMap.Open();
            var tool = new PCMIdentify();

            MapView.Active.Camera = new Camera(-11700000, 4860000, 100000);
            Assert.True(tool.IsWithinIdentifyScale());

            MapView.Active.Camera = new Camera(-11700000, 4860000, 100001);
            Assert.False(tool.IsWithinIdentifyScale());
        }
    }
}
