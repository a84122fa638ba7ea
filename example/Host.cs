// The host's part, as BepInEx and the game play it: a small game world, the plug-in made the way the
// loader makes it, and frames run through the game loop.
using UnityEngine;

public static class Host
{
    public const long SeedKey = 42;

    /// <summary>
    /// Items, statistics and one planet with two stations. Station 1: slot 1 holds 1000 of 6001 with
    /// local Demand, slots 2–4 hold 5206, 5201, 5205. Station 2: slot 1 holds 0 of 6006 (max 100,
    /// local None), slot 2 holds 5205; 50 metadata of 6006 are at hand.
    /// </summary>
    public static PlanetTransport BuildWorld()
    {
        string[] names = { "电磁矩阵", "能量矩阵", "结构矩阵", "信息矩阵", "引力矩阵", "宇宙矩阵",
            "黑雾矩阵", "硅基神经元", "物质重组器", "负熵奇点", "核心素", "能量碎片" };
        var items = new ItemProto[names.Length];
        for (int i = 0; i < 6; i++)
        {
            items[i] = new ItemProto { ID = 6001 + i, name = names[i], GridIndex = 1101 + i };
            items[i + 6] = new ItemProto { ID = 5201 + i, name = names[i + 6] };
        }
        LDB.items.dataArray = items;
        GameMain.iconSet = new IconSet();
        for (int i = 0; i < items.Length; i++) GameMain.iconSet.itemIconIndex[items[i].ID] = (uint)(i + 1);

        var factory = new PlanetFactory { index = 0 };
        factory.transport = new PlanetTransport { factory = factory, stationCursor = 3 };
        GameMain.data = new GameData { factories = new[] { factory }, clusterSeedKey = SeedKey };
        GameMain.statistics = new GameStatistics();
        GameMain.statistics.production.factoryStatPool = new[] { new FactoryProductionStat() };
        GameMain.gameTick = 0;
        DSPGame.propertySystem = new PropertySystem();
        DSPGame.propertySystem.AddItemProperty(SeedKey, 6006, 50);

        StationComponent workshop = NewStation(1), refill = NewStation(2);
        workshop.storage[0] = new StationStore { itemId = 6001, count = 1000, max = 5000, localLogic = ELogisticStorage.Demand };
        workshop.storage[1].itemId = 5206;
        workshop.storage[2].itemId = 5201;
        workshop.storage[3].itemId = 5205;
        refill.storage[0] = new StationStore { itemId = 6006, max = 100, localLogic = ELogisticStorage.None };
        refill.storage[1].itemId = 5205;
        factory.transport.stationPool = new[] { null, workshop, refill };
        return factory.transport;
    }

    private static StationComponent NewStation(int id)
    {
        var station = new StationComponent { id = id, storage = new StationStore[6] };
        for (int i = 0; i < station.storage.Length; i++) station.storage[i].max = 5000;
        return station;
    }

    /// <summary>As the loader does: a component added to a GameObject, whose Awake runs at once.</summary>
    public static DarkFogWorkshop.DarkFogWorkshop LoadPlugin() =>
        new GameObject("BepInEx_Manager").AddComponent<DarkFogWorkshop.DarkFogWorkshop>();

    public static void RunFrames(int frames)
    {
        for (int i = 0; i < frames; i++) GameMain.Update();
    }

    public static UIStationWindow OpenStationWindow(PlanetTransport transport, int stationId)
    {
        var window = new GameObject("UIStationWindow").AddComponent<UIStationWindow>();
        window.transport = transport;
        window.stationId = stationId;
        window._OnOpen();
        return window;
    }
}
