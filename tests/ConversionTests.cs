/*
 * Runs the plug-in's conversion on station 1 of a fresh World and checks slot counts and the
 * production registers after whole numbers of frames. The cases pin down the rate arithmetic, the
 * proliferator bonus and the conditions that stop conversion. They also check how leftover points
 * are or are not carried between frames and between matrix types.
 */
using Xunit;

namespace DarkFogWorkshop.Tests
{
    /// <summary>The PlanetTransport.GameTick postfix turns slot 1's matrices into the materials of slots 2+.</summary>
    public class ConversionTests
    {
        [Fact]
        public void OneMinute_BurnsMatricesIntoMaterials_AndRegistersBoth()
        {
            using var world = new World();
            Host.RunFrames(3600);
            // U 7200 × Y 1 per material per minute over 50, 150, 300 points; 3 × 7200 / 50 matrices.
            Assert.Equal(new[] { 1000 - 432, 144, 48, 24, 0, 0 }, world.Counts(world.Workshop));
            // The statistics registers follow the slot changes exactly: matrices are counted as
            // consumed and materials as produced.
            Assert.Equal(432, world.Stat.consumeRegister[6001]);
            Assert.Equal(144, world.Stat.productRegister[5206]);
            Assert.Equal(48, world.Stat.productRegister[5201]);
            Assert.Equal(24, world.Stat.productRegister[5205]);
        }

        [Fact]
        public void ProliferatedMatrix_RaisesOutputByTheGameTable()
        {
            using var world = new World();
            world.Workshop.storage[0].inc = 4 * 1000;   // level 4: +25%
            Host.RunFrames(3600);
            // Output rises from 144 to 180, 48 to 60 and 24 to 30, while the matrices burned stay
            // at 432.
            Assert.Equal(new[] { 1000 - 432, 180, 60, 30, 0, 0 }, world.Counts(world.Workshop));
        }

        [Theory]
        [InlineData("full material slots")]
        [InlineData("slot 1 not local Demand")]
        [InlineData("slot 1 without a matrix")]
        public void ConvertsNothing(string when)
        {
            using var world = new World();
            StationStore[] storage = world.Workshop.storage;
            if (when == "full material slots")
                for (int i = 1; i <= 3; i++) storage[i].count = storage[i].max;
            else if (when == "slot 1 not local Demand") storage[0].localLogic = ELogisticStorage.Supply;
            else storage[0].itemId = 1101;
            int[] before = world.Counts(world.Workshop);
            Host.RunFrames(600);
            Assert.Equal(before, world.Counts(world.Workshop));
            // The register is read for whatever item slot 1 now holds, so the 1101 case checks
            // that item's count.
            Assert.Equal(0, world.Stat.consumeRegister[storage[0].itemId]);
        }

        [Fact]
        public void EmptyMatrixSlot_CarriesNoPointsForLater()
        {
            using var world = new World();
            world.Workshop.storage[0].count = 0;
            Host.RunFrames(600);
            world.Workshop.storage[0].count = 1000;
            Host.RunFrames(3600);
            // Had the 600 empty frames banked points, this minute would have made more than the
            // usual 144, 48 and 24.
            Assert.Equal(new[] { 1000 - 432, 144, 48, 24, 0, 0 }, world.Counts(world.Workshop));
        }

        [Fact]
        public void ChangedMatrixType_DropsCarriedPoints()
        {
            using var world = new World();
            Host.RunFrames(8);                          // 48 of 6001's 50 points carried
            world.Workshop.storage[0].itemId = 6002;    // 100 points
            Host.RunFrames(9);                          // 54 points: carried 48 would have made 102
            Assert.Equal(1000, world.Workshop.storage[0].count);
            Host.RunFrames(8);
            // Since the switch, 17 frames at 6 points a frame (2 per material) give 102, so the
            // first 6002 burns only now.
            Assert.Equal(999, world.Workshop.storage[0].count);
        }

        [Fact]
        public void WithoutAccumulation_OnlyWhatOneFrameBuysIsMade()
        {
            // 180000 per minute is 50 points per material per frame: one fragment (50), never a
            // dark fog matrix (150) or a core element (300); 3 matrices burn each frame.
            using var world = new World("AccumulatePartialPoints = False", "MatrixPointPerMinute = 180000");
            Host.RunFrames(60);
            Assert.Equal(new[] { 1000 - 180, 60, 0, 0, 0, 0 }, world.Counts(world.Workshop));
        }
    }
}
