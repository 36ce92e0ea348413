/*
 * Exercises the ribbon's streaming combos through the RibbonControls helpers. The count combo
 * turns the chosen item into a static CurrentValue that ReSetValue later selects again. The type
 * combo sets ImageryValue, the footprints_enabled_state and the two Module1 check boxes. Because
 * these values are static and shared, every test restores its combo in finally.
 */
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;
using MelroNor;
using Xunit;

namespace MelroNor.Tests
{
    /// <summary>
    /// Streaming controls: the image count combo and the imagery type combo with its check boxes and
    /// footprints state.
    /// </summary>
    [Collection("Platform")]
    public class StreamingControlsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so the active view
        /// is captured and restored per test.
        /// </summary>
        private readonly MapView _activeView = MapView.Active;

        public void Dispose() => MapView.Active = _activeView;

        [Fact]
        public void CountValueIsZeroForNoneTheNumberOrNullForOtherText()
        {
            ImageryCountComboBox combo = RibbonControls.CountCombo();
            try
            {
                // "None" gives 0, "25" gives 25.
                ImageryCountComboBox.UpdateCurrentValue(RibbonControls.Item(combo, "None"));
                Assert.Equal(0, ImageryCountComboBox.CurrentValue);

                ImageryCountComboBox.UpdateCurrentValue(RibbonControls.Item(combo, "25"));
                Assert.Equal(25, ImageryCountComboBox.CurrentValue);

                // An item that isn't in the combo and whose text isn't a number gives null, not 0.
                ImageryCountComboBox.UpdateCurrentValue(new ArcGIS.Desktop.Framework.Contracts.ComboBoxItem("many"));
                Assert.Null(ImageryCountComboBox.CurrentValue);
            }
            finally
            {
                // CurrentValue is static, so leaving 25 or null would leak into other tests.
                combo.SetDefaultValue();
            }
        }

        [Fact]
        public void SetNoneSelectsNoneAndResetSelectsTheCurrentValue()
        {
            ImageryCountComboBox combo = RibbonControls.CountCombo();
            try
            {
                combo.SetNoneValue();
                Assert.Equal("None", combo.SelectedItem.ToString());
                // Unlike UpdateCurrentValue on "None", which gives 0, SetNoneValue leaves
                // CurrentValue null.
                Assert.Null(ImageryCountComboBox.CurrentValue);

                // No item matches a null value, so the selection stays.
                combo.ReSetValue();
                Assert.Equal("None", combo.SelectedItem.ToString());

                ImageryCountComboBox.UpdateCurrentValue(RibbonControls.Item(combo, "25"));
                // With CurrentValue 25, ReSetValue finds and selects the "25" item.
                combo.ReSetValue();
                Assert.Equal("25", combo.SelectedItem.ToString());
            }
            finally
            {
                combo.SetDefaultValue();
            }
        }

        [Fact]
        public void PickingEnhancedHdChecksBothBoxesLocksHdAndTurnsFootprintsOff()
        {
            // An open map is set up before picking a type.
            TestMap.Open();
            ImageryTypeComboBox combo = RibbonControls.TypeCombo();
            try
            {
                // One Select call drives the value, the state and both check boxes.
                combo.Select(RibbonControls.Item(combo, "Enhanced HD"));

                Assert.Equal("Enhanced HD", ImageryTypeComboBox.ImageryValue);
                Assert.False(FrameworkApplication.State.Contains("footprints_enabled_state"));
                Assert.True(Module1.Current.Check_Box_Acomp.Enabled);
                Assert.True(Module1.Current.Check_Box_Acomp.IsChecked);
                // HD is ticked but disabled, so it can't be unticked while Enhanced HD is chosen.
                Assert.False(Module1.Current.Check_Box_Hd.Enabled);
                Assert.True(Module1.Current.Check_Box_Hd.IsChecked);
            }
            finally
            {
                RibbonControls.ResetType(combo);
            }
        }

        [Fact]
        public void CheckBoxesFollowTheTypeOnceBothAreRegistered()
        {
            ImageryTypeComboBox combo = RibbonControls.TypeCombo();
            // Both boxes are kept so the HD registration can be restored afterwards.
            CheckBoxAcomp acomp = Module1.Current.Check_Box_Acomp;
            CheckBoxHd hd = Module1.Current.Check_Box_Hd;
            try
            {
                // Enhanced Accuracy ticks Acomp and enables HD but leaves it unticked.
                combo.SetCheckBoxes(RibbonControls.Item(combo, "Enhanced Accuracy"));
                Assert.True(acomp.Enabled);
                Assert.True(acomp.IsChecked);
                Assert.True(hd.Enabled);
                Assert.False(hd.IsChecked);

                combo.SetCheckBoxes(RibbonControls.Item(combo, "Archive Imagery"));
                Assert.False(acomp.Enabled || hd.Enabled);
                // Archive Imagery disables and unticks both boxes.
                Assert.False(acomp.IsChecked.Value || hd.IsChecked.Value);

                Module1.Current.Check_Box_Hd = null;
                // With HD unregistered, the update is skipped, so Acomp keeps the disabled state
                // Archive Imagery left.
                combo.SetCheckBoxes(RibbonControls.Item(combo, "Enhanced HD"));
                Assert.False(acomp.Enabled);
            }
            finally
            {
                // HD is registered again before the reset so the reset can update both boxes.
                Module1.Current.Check_Box_Hd = hd;
                RibbonControls.ResetType(combo);
            }
        }
    }
}
