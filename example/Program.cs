// The start: plays the host's part (see Host.cs), runs one minute of frames, opens the station window
// and the item picker, and prints what the plug-in produced.
using System;
using UnityEngine.UI;

public static class Program
{
    public static void Main()
    {
        PlanetTransport transport = Host.BuildWorld();
        Host.LoadPlugin();
        // Stations are read from stationPool by their id; station 1 is the one treated below as
        // the workshop, and station 2 is the one switched to refill.
        StationComponent workshop = transport.stationPool[1], refill = transport.stationPool[2];

        // Station 2: the user opens its window and ticks 元数据兑换科学矩阵.
        UIStationWindow window = Host.OpenStationWindow(transport, 2);
        // Setting isOn, unlike SetIsOnWithoutNotify, fires the listener added in CreatePanel,
        // which passes the panel's station (here station 2) to SetMetadataExchangeEnabled.
        window.transform.Find("DarkFogWorkshopMetadataToggle").GetComponent<Toggle>().isOn = true;

        Host.RunFrames(3600);
        Console.WriteLine("== after one minute (3600 frames)");
        PrintStation(workshop);
        PrintStation(refill);
        FactoryProductionStat stat = GameMain.statistics.production.factoryStatPool[0];
        // Only items with a non-zero consume or produce count in factory 0's statistics are
        // printed.
        foreach (ItemProto item in LDB.items.dataArray)
            if (stat.consumeRegister[item.ID] != 0 || stat.productRegister[item.ID] != 0)
                Console.WriteLine($"register {item.ID} {item.name}: consumed {stat.consumeRegister[item.ID]}, made {stat.productRegister[item.ID]}");
        // TryGetValue leaves taken at 0 when no consumption of 6006 has been recorded.
        GameMain.history.propertyItemConsumption.TryGetValue(6006, out long taken);
        Console.WriteLine($"metadata of 6006 left: {DSPGame.propertySystem.GetItemAvaliableProperty(Host.SeedKey, 6006)}, history records {taken} consumed");

        Console.WriteLine("== station window on station 1");
        // Pointing the same window at station 1 and calling _OnUpdate runs the Refresh postfix,
        // which reads stationId again and rebuilds the detail text.
        window.stationId = 1;
        window._OnUpdate();
        Text detail = window.transform.Find("DarkFogWorkshopDetail").GetComponent<Text>();
        // The detail object is inactive for a station that is neither workshop-shaped nor
        // refilling, so its stale text is not printed.
        Console.WriteLine(detail.gameObject.activeSelf ? detail.text : "(no text shown)");

        Console.WriteLine("== item picker opened from slot 5 of station 1");
        // index is zero-based, so 4 is the fifth slot.
        UIItemPicker picker = new UIStationStorage { station = workshop, index = 4 }.OpenItemPicker();
        foreach (int cell in new[] { 11, 104, 105, 106, 107, 108 })
            Console.WriteLine($"cell {cell}: {picker.ItemAt(cell)?.ID} {picker.ItemAt(cell)?.name}");
        // Cell 106 holds item 5202 (see PickerTests), so choosing it sets slot 5's item to 5202.
        picker.Choose(106);
        Host.RunFrames(600);
        Console.WriteLine("after choosing cell 106 and 600 more frames:");
        PrintStation(workshop);
    }

    private static void PrintStation(StationComponent station)
    {
        Console.WriteLine($"station {station.id}:");
        for (int i = 0; i < station.storage.Length; i++)
        {
            StationStore s = station.storage[i];
            // The ?. prints an empty name where Select finds no item for the slot's id.
            Console.WriteLine($"  slot {i + 1}: {s.itemId} {LDB.items.Select(s.itemId)?.name} × {s.count}");
        }
    }
}
