/*
 * Drives the station window's metadata toggle on station 2 and checks what the refill does with
 * the 6006 metadata. The checks cover how much moves into slot 1, what is recorded as consumed,
 * where the refill stops and when a station is switched off. The window is opened through Host, so
 * the exchange is turned on by the toggle's listener rather than by a direct call.
 */
using UnityEngine.UI;
using Xunit;

namespace DarkFogWorkshop.Tests
{
    /// <summary>The window's toggle switches a station to refill slot 1 from metadata each GameMain.Update.</summary>
    public class MetadataTests
    {
        private static Toggle OpenToggle(World world) =>
            Host.OpenStationWindow(world.Transport, 2).transform.Find("DarkFogWorkshopMetadataToggle").GetComponent<Toggle>();

        private static long MetadataLeft() => DSPGame.propertySystem.GetItemAvaliableProperty(Host.SeedKey, 6006);

        [Fact]
        public void Toggle_RefillsSlot1FromMetadata_AndConverts()
        {
            using var world = new World();
            Toggle toggle = OpenToggle(world);
            Assert.True(toggle.gameObject.activeSelf);
            toggle.isOn = true;
            Host.RunFrames(63);                         // 600 a minute: 10.5 in 63 frames
            Assert.Equal(10, world.Refill.storage[0].count);
            // Metadata starts at 50 here, so the 10 taken leave 40.
            Assert.Equal(40, MetadataLeft());
            Assert.Equal(10, GameMain.history.propertyItemConsumption[6006]);
            Host.RunFrames(1537);                       // 3000 points by frame 1600: one 6006 burned
            // All 50 metadata have moved into slot 1 by now; one has burned, leaving 49 beside the
            // 10 made.
            Assert.Equal(new[] { 50 - 1, 10, 0, 0, 0, 0 }, world.Counts(world.Refill));
            Assert.Equal(0, MetadataLeft());
            Assert.Equal(50, GameMain.history.propertyItemConsumption[6006]);
        }

        [Fact]
        public void Refill_StopsAtSlotRoom()
        {
            using var world = new World();
            world.Refill.storage[0].max = 5;
            OpenToggle(world).isOn = true;
            Host.RunFrames(600);
            Assert.Equal(5, world.Refill.storage[0].count);
            Assert.Equal(45, MetadataLeft());
            // A full slot only pauses the refill; the station stays enabled.
            Assert.True(DarkFogWorkshopPatch.IsMetadataExchangeEnabled(world.Refill));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StationNoLongerEligible_IsSwitchedOff(bool setToDemand)
        {
            using var world = new World();
            Toggle toggle = OpenToggle(world);
            toggle.isOn = true;
            if (setToDemand) world.Refill.storage[0].localLogic = ELogisticStorage.Demand;
            else world.Refill.storage[0].itemId = 0;
            Host.RunFrames(1);
            // One frame is enough to switch the station off, and nothing is taken from metadata on
            // that frame.
            Assert.False(DarkFogWorkshopPatch.IsMetadataExchangeEnabled(world.Refill));
            Assert.Equal(50, MetadataLeft());
            toggle.transform.parent.GetComponent<UIStationWindow>()._OnUpdate();
            // With the station neither eligible nor enabled, Refresh hides the toggle; the window
            // is reached as the toggle's parent because AddChild parents the controls to it.
            Assert.False(toggle.gameObject.activeSelf);
        }
    }
}
