/*
 * Checks that the add-in starts from its Config.daml declarations: the module id resolves to the
 * one Module1 instance, and toggling the login state flips the login button's caption and
 * Module1.LoggedIn. The second test checks that Config.daml, which must sit beside the test
 * assembly, names only classes the compiled assembly defines and declares every id and state the
 * code uses. The assembly-level attribute turns off parallel runs, so tests in every class run one
 * at a time against the shared application, module and active view.
 */
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Xml.Linq;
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
            // Same proves the framework hands back the very object Module1.Current exposes.
            Assert.Same(Module1.Current, FrameworkApplication.FindModule("MelroNor_Module"));

            // The caption names the next action, so a logged-in state shows "Logout".
            LogInWindowViewModel.ToggleLoginState(true);
            Assert.Equal("Logout", FrameworkApplication.GetPlugInWrapper("MelroNor_LogInWindow").Caption);
            Assert.True(Module1.LoggedIn);

            // Ending logged out keeps later tests from starting logged in.
            LogInWindowViewModel.ToggleLoginState(false);
            Assert.Equal("Login", FrameworkApplication.GetPlugInWrapper("MelroNor_LogInWindow").Caption);
            Assert.False(Module1.LoggedIn);
        }

        [Fact]
        public void ConfigDamlDeclaresEveryClassIdAndStateTheCodeUses()
        {
            XDocument daml = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Config.daml"));
            List<XElement> elements = daml.Descendants().ToList();
            // Read from the assembly's metadata: the views derive from WPF types, which can't load here.
            using var assembly = new PEReader(File.OpenRead(typeof(Module1).Assembly.Location));
            MetadataReader metadata = assembly.GetMetadataReader();
            // Each type is keyed as "Namespace.Name", the form the className check below builds.
            var types = metadata.TypeDefinitions.Select(h => metadata.GetTypeDefinition(h))
                .Select(t => metadata.GetString(t.Namespace) + "." + metadata.GetString(t.Name)).ToHashSet();
            // className values are relative to MelroNor, so "Module1" becomes "MelroNor.Module1";
            // any name left after Except has no matching type and fails the test.
            Assert.Empty(elements.Select(e => (string)e.Attribute("className")).Where(c => c != null).Select(c => "MelroNor." + c).Except(types));

            var ids = elements.Select(e => (string)e.Attribute("id")).ToHashSet();
            // Except leaves only the required ids the file lacks, so Assert.Empty passes only when
            // all four are declared.
            Assert.Empty(new[] { "MelroNor_Module", "MelroNor_LogInWindow", "MelroNor_PCMIdentify", "MelroNor_ImagePropertiesDockpane" }.Except(ids));
            // Matching on LocalName finds state elements whatever XML namespace the file uses.
            var states = elements.Where(e => e.Name.LocalName == "state").Select(e => (string)e.Attribute("id")).ToHashSet();
            Assert.Empty(new[] { "group_state", "imagery_group_state", "enhanced_group_state", "footprints_enabled_state", "zoom_to_image_state", "exploit_btn_state" }.Except(states));
        }
    }
}
