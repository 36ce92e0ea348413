using ArcGIS.Desktop.Framework;
using MelroNor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelroNor.Tests
{
    /// <summary>
    /// The add-in as the host starts it: from the declarations in Config.daml.
    /// </summary>
    [Collection("Platform")]
    public class StartTests
    {
        [Fact]
        public void ModuleAndLoginButtonResolveFromConfigDaml()
        {
            Assert.IsType<Module1>(FrameworkApplication.FindModule("MelroNor_Module"));
            Assert.Same(Module1.Current, FrameworkApplication.FindModule("MelroNor_Module"));

            LogInWindowViewModel.ToggleLoginState(true);
            Assert.Equal("Logout", FrameworkApplication.GetPlugInWrapper("MelroNor_LogInWindow").Caption);
            Assert.True(Module1.LoggedIn);

            LogInWindowViewModel.ToggleLoginState(false);
            Assert.Equal("Login", FrameworkApplication.GetPlugInWrapper("MelroNor_LogInWindow").Caption);
            Assert.False(Module1.LoggedIn);
        }
    }
}
