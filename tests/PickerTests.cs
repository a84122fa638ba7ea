/*
 * Checks where the item picker places the dark fog materials when it is opened from a station
 * slot, and that other pickers are left alone. CellOf scans all 112 cells (14 × 8) and gives -1
 * when the item isn't shown.
 */
using System.Linq;
using Xunit;

namespace DarkFogWorkshop.Tests
{
    /// <summary>A picker opened from a station slot lists the dark fog materials.</summary>
    public class PickerTests
    {
        private static UIItemPicker OpenFromSlot5(World world) =>
            new UIStationStorage { station = world.Workshop, index = 4 }.OpenItemPicker();

        private static int CellOf(UIItemPicker picker, int itemId)
        {
            for (int cell = 0; cell < 14 * 8; cell++)
                if (picker.ItemAt(cell)?.ID == itemId) return cell;
            return -1;
        }

        [Fact]
        public void StationSlotPicker_ListsMaterials_AndChoosingOneFillsTheSlot()
        {
            using var world = new World();
            UIItemPicker picker = OpenFromSlot5(world);
            // The expected cells line up with ids 5201 to 5206 in order, so 5205 sits at 11 and
            // 5206 at 105.
            Assert.Equal(new[] { 104, 106, 108, 107, 11, 105 },
                new[] { 5201, 5202, 5203, 5204, 5205, 5206 }.Select(id => CellOf(picker, id)));
            picker.Choose(106);
            Assert.Equal(5202, world.Workshop.storage[4].itemId);
        }

        [Fact]
        public void PickerOpenedElsewhere_IsUntouched()
        {
            using var world = new World();
            UIItemPicker picker = UIItemPicker.Popup(item => { });
            Assert.Equal(-1, CellOf(picker, 5201));
            // Popup with only a callback is not tied to a station slot, so cell 104 stays empty.
            Assert.Null(picker.ItemAt(104));
        }

        [Fact]
        public void ListedItemIsNotAddedTwice_AndTakenCellPushesToNextFree()
        {
            using var world = new World();
            LDB.items.Select(5205).GridIndex = 1201;    // cell 14: already listed
            LDB.items.Select(6001).GridIndex = 1807;    // cell 104, 5201's first choice
            UIItemPicker picker = OpenFromSlot5(world);
            Assert.Equal(14, CellOf(picker, 5205));
            // 5205 already has its own cell, so it isn't placed again and cell 11 stays empty.
            Assert.Null(picker.ItemAt(11));
            Assert.Equal(105, CellOf(picker, 5201));
            Assert.Equal(109, CellOf(picker, 5206));    // 105 taken by 5201; 106–108 by the others
        }
    }
}
