// Stand-in for the game's own classes (the game is not to be had here): plain data with only the
// members that the plug-in and the example call, a game loop whose Update advances the tick and runs
// each planet's logistics, the metadata accounting, an item picker and a station window that draw
// nothing. The methods that the plug-in patches are kept from inlining, as the game's are.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameMain
{
    public static GameData data;
    public static GameStatistics statistics;
    public static IconSet iconSet;
    public static long gameTick;

    public static GameHistoryData history => data?.history;

    /// <summary>One frame: the tick advances and every planet's logistics run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Update()
    {
        gameTick++;
        if (data?.factories == null) return;
        foreach (PlanetFactory factory in data.factories)
            factory?.transport?.GameTick(gameTick);
    }
}

public class GameData
{
    public GameHistoryData history = new GameHistoryData();
    public PlanetFactory[] factories;
    public long clusterSeedKey;

    public long GetClusterSeedKey() => clusterSeedKey;
}

public class GameHistoryData
{
    public int techSpeed = 1;

    /// <summary>Metadata consumed, per item.</summary>
    public readonly Dictionary<int, long> propertyItemConsumption = new Dictionary<int, long>();

    /// <summary>The plug-in passes true for flag; every call is recorded alike.</summary>
    public void AddPropertyItemConsumption(int itemId, long count, bool flag)
    {
        propertyItemConsumption.TryGetValue(itemId, out long before);
        propertyItemConsumption[itemId] = before + count;
    }
}

public static class DSPGame
{
    public static PropertySystem propertySystem;
}

/// <summary>Metadata per cluster seed key and item: what the host gave less what was consumed.</summary>
public class PropertySystem
{
    private readonly Dictionary<(long, int), long> available = new Dictionary<(long, int), long>();

    public void AddItemProperty(long seedKey, int itemId, long count) => available[(seedKey, itemId)] = GetItemAvaliableProperty(seedKey, itemId) + count;

    public long GetItemAvaliableProperty(long seedKey, int itemId) => available.TryGetValue((seedKey, itemId), out long n) ? n : 0;

    public void AddItemConsumption(long seedKey, int itemId, long count) => AddItemProperty(seedKey, itemId, -count);
}

public class GameStatistics
{
    public ProductionStatistics production = new ProductionStatistics();
}

public class ProductionStatistics
{
    public FactoryProductionStat[] factoryStatPool;
}

public class FactoryProductionStat
{
    /// <summary>Items made and consumed, indexed by item id.</summary>
    public int[] productRegister = new int[ItemProto.IdLimit];
    public int[] consumeRegister = new int[ItemProto.IdLimit];
}

public class PlanetFactory
{
    public int index;
    public PlanetTransport transport;
}

public class PlanetTransport
{
    public PlanetFactory factory;
    public StationComponent[] stationPool;
    public int stationCursor;

    /// <summary>The game's logistics; the stand-in moves nothing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long time)
    {
    }
}

public class StationComponent
{
    public int id;
    public StationStore[] storage;
    public bool isCollector;
    public bool isVeinCollector;
}

public struct StationStore
{
    public int itemId;
    public int count;
    public int max;
    public int inc;
    public ELogisticStorage localLogic;
}

public enum ELogisticStorage
{
    None,
    Supply,
    Demand
}

public static class LDB
{
    public static ItemProtoSet items = new ItemProtoSet();
}

public class ItemProtoSet
{
    public ItemProto[] dataArray = new ItemProto[0];

    public ItemProto Select(int id) => Array.Find(dataArray, p => p.ID == id);
}

public class ItemProto
{
    public const int IdLimit = 12000;

    public int ID;
    public string name;
    /// <summary>Picker cell: page × 1000 + row × 100 + column, rows and columns from 1; 0 for none.</summary>
    public int GridIndex;
}

public static class Localization
{
    public static bool isZHCN = true;
}

public class IconSet
{
    public uint[] itemIconIndex = new uint[ItemProto.IdLimit];
}

public static class Cargo
{
    /// <summary>Extra output per proliferator level 0..10.</summary>
    public static double[] incTableMilli = { 0, .125, .2, .225, .25, .275, .3, .325, .35, .375, .4 };
}

/// <summary>The item picker: one page of 14 × 8 cells.</summary>
public class UIItemPicker
{
    private const int Columns = 14, Rows = 8;

    public Action<ItemProto> onReturn;
    private int currentType = 1;
    private ItemProto[] protoArray = new ItemProto[Columns * Rows];
    private uint[] indexArray = new uint[Columns * Rows];

    public static UIItemPicker Popup(Action<ItemProto> onReturn)
    {
        var picker = new UIItemPicker { onReturn = onReturn };
        picker.RefreshIcons();
        return picker;
    }

    /// <summary>Fills the cells of the current page from each item's grid position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshIcons()
    {
        Array.Clear(protoArray);
        Array.Clear(indexArray);
        foreach (ItemProto item in LDB.items.dataArray)
        {
            int row = item.GridIndex / 100 % 10, column = item.GridIndex % 100;
            if (item.GridIndex / 1000 != currentType || row < 1 || row > Rows || column < 1 || column > Columns) continue;
            int cell = (row - 1) * Columns + column - 1;
            protoArray[cell] = item;
            indexArray[cell] = GameMain.iconSet.itemIconIndex[item.ID];
        }
    }

    public ItemProto ItemAt(int cell) => protoArray[cell];

    /// <summary>The user clicks a cell: its item goes to onReturn.</summary>
    public void Choose(int cell) => onReturn?.Invoke(protoArray[cell]);
}

/// <summary>One storage slot of the station window.</summary>
public class UIStationStorage
{
    public StationComponent station;
    public int index;

    public UIItemPicker OpenItemPicker() => UIItemPicker.Popup(OnItemPickerReturn);

    private void OnItemPickerReturn(ItemProto item)
    {
        if (item != null) station.storage[index].itemId = item.ID;
    }
}

/// <summary>The station window; it shows the station at stationId in transport's pool.</summary>
public class UIStationWindow : MonoBehaviour
{
    public PlanetTransport transport;
    private int shownId;

    public int stationId
    {
        get => shownId;
        set
        {
            if (shownId == value) return;
            shownId = value;
            OnStationIdChange();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnOpen()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStationIdChange()
    {
    }
}
