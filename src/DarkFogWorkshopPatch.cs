/*
 * Turns science matrices in a station's first storage slot into dark fog materials in the
 * following slots, and adds the result to the planet's production statistics. A Harmony postfix on
 * the planet transport tick runs Tick for each station. Tick gives every material slot a share of
 * per-frame credit, saves it in that slot's fraction, takes whole matrices from slot 0 and fills
 * the material slots from the saved points. A second postfix on the main update refills slot 0
 * from metadata for the stations listed in metadataStations. Per-station State lives in a weak
 * table and is shared by both paths and the panel text builders.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;

namespace DarkFogWorkshop
{
    // =====================================================================
    //  补丁 —— 拆坨消耗科学矩阵，反推算力增加黑雾材料
    // =====================================================================
    [HarmonyPatch]
    public static class DarkFogWorkshopPatch
    {
        /// <summary>科学矩阵槽位，固定第 1 槽。</summary>
        internal const int MatrixSlot = 0;

        /// <summary>第一个材料槽的下标（第 2 格）。</summary>
        internal const int OutputSlotFirst = 1;

        /// <summary>默认的最后一个材料槽下标。</summary>
        internal const int OutputSlotLast = 3;

        /// <summary>代码里给材料数组留的位置，实际使用的范围由配置决定。</summary>
        private const int OutputSlotCapacity = 20;

        /// <summary>
        /// Item ids that MaterialPointsOf maps to the six per-material point settings; the detail
        /// table also lists them in its own order. Any other id scores 0 and is not treated as a
        /// material.
        /// </summary>
        internal const int DarkFogMatrixId = 5201;
        internal const int SiliconNeuronId = 5202;
        internal const int MatterReassemblerId = 5203;
        internal const int NegentropySingularityId = 5204;
        internal const int CoreElementId = 5205;
        internal const int EnergyFragmentId = 5206;

        /// <summary>每枚黑雾材料的最低点数，避免单价过低导致矩阵免费换材料。</summary>
        private const double MinPointsPerMaterial = 1;

        /// <summary>材料槽还有空位时，零头最多可以累到几枚材料的量。</summary>
        private const double PartialCapUnits = 64;

        // 运输塔的 GameTick 一秒跑 60 次，所以算力要自己按帧分。
        // 这两个是运行时固定的数字。
        internal const double TicksPerSecond = 60;
        /// <summary>
        /// 3600 ticks per minute. Every per-minute rate in the config is divided by this to get a
        /// per-tick amount.
        /// </summary>
        internal const double TicksPerMinute = TicksPerSecond * 60;

        /// <summary>工坊 10 级。</summary>
        private const int IncLevelMax = 10;

        /// <summary>detail 面板表格的物品名字段显示宽度（汉字 2 格、其余 1 格）。</summary>
        private const int NameFieldUnits = 24;

        /// <summary>图标标签约占 4 个显示格。</summary>
        private const int IconUnits = 4;

        /// <summary>名字和数值之间的最小空格数。</summary>
        private const int NameValueGapSpaces = 4;

        /// <summary>注入文字的字号，和 detail 面板的文字一致。</summary>
        private const int BaseFontSize = 14;

        /// <summary>行距系数：这段文字里能用的只有 &lt;size&gt;，加行距只能靠放大行首的
        /// 字号撑开行的高度。</summary>
        private const float LineHeightScale = 1.5f;

        /// <summary>面板里「产出」一词的颜色。</summary>
        private const string ProduceColor = "#61D8FF";

        /// <summary>面板里「消耗」一词的颜色。</summary>
        private const string ConsumeColor = "#ff965e";


        // ---------------------------------------------------------------
        // 按配置计算材料槽区间右端。
        //
        // 槽位排布：0=矩阵，1..N=黑雾材料。
        // N+1 就是配置里的「材料槽位数」上限，最终不超过数组容量和槽位总数 - 1。
        // ---------------------------------------------------------------
        private static int OutputSlotLastIndex(StationStore[] storage)
        {
            // A missing config entry counts as a limit of 4, so the last material slot is index 3.
            // Example: a limit of 25 gives 24, which is clamped to OutputSlotCapacity (20). A
            // station with 5 slots then clamps it again to 4. The result may be below
            // OutputSlotFirst when storage is short, and then the callers' loops simply do not
            // run.
            int last = (ModConfig.OutputSlotLimit != null ? ModConfig.OutputSlotLimit.Value : 4) - 1;   // 默认 3
            if (last > OutputSlotCapacity) last = OutputSlotCapacity;
            if (last >= storage.Length) last = storage.Length - 1;
            return last;
        }

        /// <summary>设置科学矩阵槽是否自动补货。</summary>
        internal static void SetMetadataExchangeEnabled(StationComponent station, bool enabled)
        {
            // Turning the switch either way discards the fractional metadata left from earlier
            // frames, so a restart never pays out a leftover fraction at once.
            if (station == null) return;
            State state = GetState(station);
            state.metadataExchangeEnabled = enabled;
            state.metadataPartial = 0;
            // HashSet.Add ignores duplicates, so calling this twice with true keeps one entry. The
            // update postfix walks only this set, not every station.
            if (enabled) metadataStations.Add(station);
            else metadataStations.Remove(station);
        }

        /// <summary>
        /// ConditionalWeakTable holds stations weakly, so a station's State is dropped once nothing
        /// else references the station. No explicit cleanup is needed when a station is removed.
        /// </summary>
        private static readonly ConditionalWeakTable<StationComponent, State> states =
            new ConditionalWeakTable<StationComponent, State>();

        /// <summary>开启了元数据补货的运输塔，避免每帧扫描全部运输塔。</summary>
        private static readonly HashSet<StationComponent> metadataStations = new HashSet<StationComponent>();

        // 物品图标标签缓存。取不到就记成 null（之后也不会再反射一次）。
        private static readonly Dictionary<int, string> iconTagCache =
            new Dictionary<int, string>();

        /// <summary>每座运输塔的转化状态。</summary>
        internal class State
        {
            /// <summary>
            /// Per-frame results (active, consumedMatrices, producedTotal, unusedPoints,
            /// activeKinds) are zeroed at the start of each Tick. The fractional fields carry over
            /// between frames.
            /// </summary>
            internal bool active;
            internal int consumedMatrices;
            internal int producedTotal;
            internal double unusedPoints;
            /// <summary>
            /// Leftover credit below one whole matrix, summed across frames when
            /// AccumulatePartialPoints is on. It is only meaningful for the matrix id stored in
            /// matrixPartialItem.
            /// </summary>
            internal double partialPoints;
            /// <summary>
            /// The matrix id that partialPoints and materialPartial were built for. It starts at 0,
            /// so a station's first real Tick always counts as a matrix change and clears the
            /// fractions.
            /// </summary>
            internal int matrixPartialItem;
            internal int activeKinds;
            internal bool metadataExchangeEnabled;
            /// <summary>
            /// Fractional count of matrices owed by the metadata refill. It grows by a per-call
            /// budget and is paid out in whole units.
            /// </summary>
            internal double metadataPartial;
            /// <summary>
            /// gameTick of the last diagnostic line for this station, used to throttle logging.
            /// </summary>
            internal long lastDiagTick;
            /// <summary>
            /// Indexed by slot number minus 1, so slot 1 uses entry 0. materialPartialItem records
            /// which item each fraction belongs to, so swapping the item in a slot resets its
            /// points.
            /// </summary>
            internal readonly double[] materialPartial = new double[OutputSlotCapacity];
            internal readonly int[] materialPartialItem = new int[OutputSlotCapacity];
        }

        /// <summary>矩阵槽补货开关的唯一事实来源：只看 station 上的开关标记。</summary>
        internal static bool IsMetadataExchangeEnabled(StationComponent station)
        {
            State state;
            // Reads only the stored flag and never creates a State, unlike GetState. A station
            // with no entry reports false.
            return station != null
                && states.TryGetValue(station, out state)
                && state.metadataExchangeEnabled;
        }

        /// <summary>第 1 格放科学矩阵且本地逻辑为「无」时才可开启补货。</summary>
        internal static bool IsMetadataExchangeEligible(StationComponent station)
        {
            // Eligibility needs slot 0 to hold an item MatrixPointsOf scores above zero, with
            // local logic None. Demand mode runs the conversion without refill.
            if (station == null || station.storage == null || station.storage.Length == 0) return false;
            StationStore matrix = station.storage[MatrixSlot];
            return matrix.localLogic == ELogisticStorage.None && IsScienceMatrix(matrix.itemId);
        }

        /// <summary>
        /// 为开启补货的运输塔消耗元数据，给第 1 格科学矩阵补货；
        /// 不再符合条件的运输塔会被自动关闭补货。
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameMain), "Update")]
        public static void GameMain_Update_Postfix()
        {
            // Returns at once when no station has refill on, or when the game data or property
            // system is not there yet.
            if (metadataStations.Count == 0 || GameMain.data == null || DSPGame.propertySystem == null) return;
            List<StationComponent> remove = null;
            // A station is dropped from the set if it is null, has lost its State, was switched
            // off, is no longer eligible, or TryExchangeMetadataMatrix returns false. Removals are
            // gathered first, because changing a HashSet while enumerating it throws.
            foreach (StationComponent station in metadataStations)
            {
                State state;
                if (station == null || !states.TryGetValue(station, out state)
                    || !state.metadataExchangeEnabled || !IsMetadataExchangeEligible(station)
                    || !TryExchangeMetadataMatrix(station))
                {
                    if (remove == null) remove = new List<StationComponent>();
                    remove.Add(station);
                }
            }
            if (remove != null)
            {
                for (int i = 0; i < remove.Count; i++)
                {
                    StationComponent station = remove[i];
                    metadataStations.Remove(station);
                    State state;
                    // The flag and fraction are cleared as well, so IsMetadataExchangeEnabled
                    // agrees that refill is off.
                    if (station != null && states.TryGetValue(station, out state))
                    {
                        state.metadataExchangeEnabled = false;
                        state.metadataPartial = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when the station has no storage. A full slot or no metadata left
        /// still returns true, so the station stays enrolled and resumes when room or metadata
        /// comes back.
        /// </summary>
        private static bool TryExchangeMetadataMatrix(StationComponent station)
        {
            State state = GetState(station);
            StationStore[] storage = station.storage;
            if (storage == null || storage.Length == 0) return false;
            StationStore matrix = storage[MatrixSlot];
            int room = matrix.max - matrix.count;
            // With no room the fraction is cleared rather than held, so a full slot cannot build
            // up a burst for later.
            if (room <= 0) { state.metadataPartial = 0; return true; }

            long seedKey = GameMain.data.GetClusterSeedKey();
            long available = DSPGame.propertySystem.GetItemAvaliableProperty(seedKey, matrix.itemId);
            if (available <= 0) { state.metadataPartial = 0; return true; }

            // Per-call budget is the configured rate, at least 1, divided by 3600. Example: 120
            // per minute gives 120 / 3600 ≈ 0.033 per call, so one matrix is paid out about every
            // 30 calls.
            double budget = Math.Max(1, ModConfig.MetadataMatrixPerMinute.Value) / TicksPerMinute;
            state.metadataPartial += budget;
            // The payout is the whole part of the fraction, limited by free room in the slot and
            // by the metadata available for this matrix id.
            int amount = (int)Math.Min(Math.Floor(state.metadataPartial), Math.Min(room, available));
            if (amount <= 0) return true;

            // The metadata use is recorded both in the property system and in the history's
            // property consumption. Only then is the count added to the slot.
            DSPGame.propertySystem.AddItemConsumption(seedKey, matrix.itemId, amount);
            GameMain.data.history.AddPropertyItemConsumption(matrix.itemId, amount, true);
            matrix.count += amount;
            // StationStore is written back through the array, because the matrix local is a copy
            // of the struct.
            storage[MatrixSlot] = matrix;
            // Only the paid whole units are subtracted, so the fraction below one carries over to
            // the next call.
            state.metadataPartial -= amount;
            return true;
        }

        internal static State GetState(StationComponent station)
        {
            return states.GetOrCreateValue(station);
        }

        internal static void ResetState(StationComponent station)
        {
            State state;
            // Only an existing State is reset, and no new one is created. The station also leaves
            // the refill set, so the update postfix stops working on it.
            if (station != null && states.TryGetValue(station, out state))
            {
                state.active = false;
                state.consumedMatrices = 0;
                state.producedTotal = 0;
                state.unusedPoints = 0;
                state.partialPoints = 0;
                state.matrixPartialItem = 0;
                state.metadataExchangeEnabled = false;
                state.metadataPartial = 0;
                metadataStations.Remove(station);
                state.activeKinds = 0;
                for (int i = 0; i < state.materialPartial.Length; i++)
                {
                    state.materialPartial[i] = 0;
                    state.materialPartialItem[i] = 0;
                }
            }
        }

        // 每星球跑一次。
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetTransport), "GameTick")]
        public static void PlanetTransport_GameTick_Postfix(PlanetTransport __instance)
        {
            PlanetFactory factory = __instance.factory;
            StationComponent[] pool = __instance.stationPool;
            if (factory == null || pool == null) return;

            // 把转化计入本星球的生产统计：productRegister / consumeRegister
            // 每种物品一格，照同样的方式往上加。
            ProductionStatistics statistics = GameMain.statistics != null
                ? GameMain.statistics.production : null;
            FactoryProductionStat[] statPool = statistics != null ? statistics.factoryStatPool : null;
            // The whole planet is skipped when the production statistics or this factory's stat
            // entry is missing, so a conversion is never done without being recorded.
            if (statPool == null || factory.index < 0 || factory.index >= statPool.Length) return;
            FactoryProductionStat st = statPool[factory.index];
            if (st == null) return;

            // Walks pool entries 1 to stationCursor - 1. Entries whose id does not match their
            // index, and collector stations, are skipped.
            for (int i = 1; i < __instance.stationCursor; i++)
            {
                StationComponent station = pool[i];
                if (station == null || station.id != i
                    || station.isCollector || station.isVeinCollector) continue;

                // An exception from one station is logged and the loop moves on, so the other
                // stations on this planet still tick.
                try
                {
                    Tick(station, st.productRegister, st.consumeRegister);
                }
                catch (Exception e)
                {
                    DarkFogWorkshop.Log.LogError(
                        $"黑雾工坊处理运输塔 {i} 时出错：{e}");
                }
            }
        }

        private static void Tick(StationComponent station,
                                 int[] productRegister, int[] consumeRegister)
        {
            StationStore[] storage = station.storage;
            // GetOrCreateValue creates State on the first tick for any station that passes the
            // filters, even one that is not used as a workshop.
            State state = states.GetOrCreateValue(station);

            // 先清掉上一帧留下的结果，让诊断和界面永远对应这一帧。
            state.active = false;
            // These fields are what the panel and diagnostics read. Clearing them first makes
            // every early return below leave a station that reports as idle this frame.
            state.consumedMatrices = 0;
            state.producedTotal = 0;
            state.unusedPoints = 0;
            state.activeKinds = 0;

            if (storage == null || storage.Length <= 1)
            {
                LogDiagnostic(station, state, "槽位不足", "");
                return;
            }

            // 槽位 0 = 输入（科学矩阵）。需要勾选本地需求；
            // 开启元数据补货时本地逻辑为「无」也可运行。
            bool metadataMode = state.metadataExchangeEnabled
                && storage[MatrixSlot].localLogic == ELogisticStorage.None;
            // Conversion needs slot 0 in local Demand, or metadata refill on with local logic
            // None. Any other setting stops here.
            if (storage[MatrixSlot].localLogic != ELogisticStorage.Demand && !metadataMode)
            {
                LogDiagnostic(station, state, "未勾本地需求",
                    $"第1格物品={storage[MatrixSlot].itemId} localLogic={storage[MatrixSlot].localLogic}");
                return;
            }

            int matrixId = storage[MatrixSlot].itemId;
            double matrixPoints = MatrixPointsOf(matrixId);
            if (matrixPoints <= 0)
            {
                LogDiagnostic(station, state, "第1格不是科学矩阵", $"itemId={matrixId}");
                return;
            }

            // Saved points are priced in the old matrix's points. Changing the matrix item
            // therefore clears the matrix fraction and every material slot fraction, rather than
            // converting them.
            if (state.matrixPartialItem != matrixId)
            {
                LogDiagnostic(station, state, "矩阵类型变化，清空算力累积",
                    $"旧={state.matrixPartialItem} 新={matrixId} " +
                    $"旧零头={state.partialPoints:0.##}");
                state.matrixPartialItem = matrixId;
                state.partialPoints = 0;
                for (int z = 0; z < state.materialPartial.Length; z++)
                {
                    state.materialPartial[z] = 0;
                    state.materialPartialItem[z] = 0;
                }
            }

            int lastOutput = OutputSlotLastIndex(storage);
            // 本帧算力：
            //   单种材料 = U × Y / 每分钟帧数
            //   本帧每个材料槽各收一份这个数
            double budget = BudgetPerTick();
            state.unusedPoints = 0;
            if (budget <= 0)
            {
                LogDiagnostic(station, state, "本帧算力为0", $"矩阵单价={matrixPoints}");
                return;
            }

            // Scratch arrays indexed by slot - 1 and sized to OutputSlotCapacity. lastOutput is at
            // most 20, so the largest index, 19, always fits.
            double[] assigned = new double[OutputSlotCapacity];     // 本帧算力快照
            int[] itemIdAt = new int[OutputSlotCapacity];         // 第 i 位在做什么
            double[] costAt = new double[OutputSlotCapacity];     // 第 i 位的「一枚点数」（配置里的材料价格）
            double[] partialPointsAt = new double[OutputSlotCapacity];    // 第 i 位的累积点数，用于日志

            // 矩阵喷涂增产剂后按等级放大材料产出；未喷涂时系数为 1。
            double materialIncMul = IncOutputMultiplier(station);
            // Clamped to at least 1, so a missing bonus can never make materials cost more than
            // their base points.
            if (materialIncMul < 1) materialIncMul = 1;

            int active = 0, demanded = 0;
            for (int i = OutputSlotFirst; i <= lastOutput; i++)
            {
                int outIdx = i - 1;
                int outId = storage[i].itemId;
                double point = MaterialPointsOf(outId);
                itemIdAt[outIdx] = outId;
                costAt[outIdx] = point;

                // A slot without a recognised material gets no budget and loses its fraction. The
                // matching entry in assigned stays 0, so the scaling step below leaves it alone.
                if (point <= 0)
                {
                    // 没放黑雾材料的槽位清掉零头。
                    state.materialPartial[outIdx] = 0;
                    state.materialPartialItem[outIdx] = 0;
                    continue;
                }

                assigned[outIdx] = budget;
                active++;
                // A slot counts as demanded only if it has room. A full slot still counts as
                // active and still builds up its fraction.
                bool hasRoom = storage[i].max - storage[i].count > 0;
                if (hasRoom) demanded++;
                if (ModConfig.AccumulatePartialPoints.Value)
                {
                    if (state.materialPartialItem[outIdx] != outId)
                    {
                        state.materialPartial[outIdx] = 0;
                        state.materialPartialItem[outIdx] = outId;
                    }
                    state.materialPartial[outIdx] += budget;
                }
                else
                    state.materialPartial[outIdx] = budget;
                // The fraction is capped at 64 units' worth while the slot has room, or at one
                // unit when it is full. Example: point 10 and a full slot cap it at 10. Without
                // the cap a long-blocked slot would release a large burst.
                double cap = point * (hasRoom ? PartialCapUnits : 1);
                if (state.materialPartial[outIdx] > cap) state.materialPartial[outIdx] = cap;
                partialPointsAt[outIdx] = state.materialPartial[outIdx];
            }

            if (active == 0)
            {
                LogDiagnostic(station, state, "第2/3/4格没有黑雾材料",
                    $"第1格={matrixId} 数量={storage[MatrixSlot].count}");
                return;
            }
            state.activeKinds = active;
            // When every material slot is full, no matrix is taken, but fractions have already
            // grown up to their caps above.
            if (demanded == 0)
            {
                state.consumedMatrices = 0;
                state.producedTotal = 0;
                LogDiagnostic(station, state, "材料槽位全满，跳过消耗",
                    $"材料种数={active} 第1格={matrixId} 存量={storage[MatrixSlot].count}");
                return;
            }

            // Total demand is the number of active slots times the per-slot budget. Example: 3
            // slots × 0.0167 ≈ 0.05 points this tick.
            double need = active * budget;                // 本帧所需算力
            state.activeKinds = active;

            int consume = 0;                         // 本帧实际打掉的矩阵枚数
            int[] producedPairs = null;
            double materialUsedPoints = 0;
            double pointsSpent = 0;

            // The conversion reads and writes several slots of this array, so it runs under a lock
            // on the storage array, taken together with any other code that locks the same array.
            lock (storage)
            {
                int matrixCount = storage[MatrixSlot].count;

                // 不让材料转化超过矩阵手里够数的算力。
                double usable = need;
                // Conversion cannot use more points than the matrices in slot 1 hold. Example:
                // need 6, one matrix worth 4, so usable is 4 and the ratio is 2/3. The part of each
                // slot's budget that no matrix covers is taken back out of its fraction.
                if (usable > matrixCount * matrixPoints)
                {
                    usable = matrixCount * matrixPoints;
                    double ratio = need > 0 ? usable / need : 0;
                    // Entries for slots without a material hold 0 in assigned, so this loop leaves
                    // their fractions untouched.
                    for (int k = 0; k < assigned.Length; k++)
                    {
                        state.materialPartial[k] = Math.Max(0, state.materialPartial[k] - assigned[k] * (1 - ratio));
                        partialPointsAt[k] = state.materialPartial[k];
                        assigned[k] *= ratio;
                    }
                }

                // 按算力折算本帧消耗的矩阵枚数；不足一枚时按配置累积零头。
                if (usable > 0)
                {
                    // Example: usable 25 with matrix points 10 gives 2 whole matrices. The matrix
                    // fraction is then cleared and not carried.
                    double wholeMatrices = Math.Floor(usable / matrixPoints);
                    if (wholeMatrices >= 1)
                    {
                        state.partialPoints = 0;
                        // Also limited by the count in the slot, so consume never exceeds what
                        // ConsumeMatrixWithInc can remove.
                        consume = (int)Math.Min(wholeMatrices, matrixCount);
                    }
                    else if (ModConfig.AccumulatePartialPoints.Value && matrixCount > 0)
                    {
                        // Below one matrix, tick credit adds up until it reaches one matrix's
                        // points. Example: 0.05 per tick against 10 points takes 200 ticks before
                        // one matrix is taken.
                        state.partialPoints += usable;
                        if (state.partialPoints >= matrixPoints)
                        {
                            state.partialPoints -= matrixPoints;
                            if (state.partialPoints < 0) state.partialPoints = 0;
                            consume = 1;
                        }
                    }
                    else state.partialPoints = 0;
                }

                int made = 0;
                // Materials are exchanged only on ticks that take at least one matrix. On other
                // ticks the material fractions keep growing up to their caps.
                if (consume > 0)
                {
                    // 先按增产剂点数扣掉矩阵，再对每个材料槽独立按累积点数
                    // 兑换，能放多少放多少。
                    ConsumeMatrixWithInc(ref storage[MatrixSlot], consume);
                    for (int i = OutputSlotFirst; i <= lastOutput; i++)
                    {
                        int outIdx = i - 1;
                        double unitCost = costAt[outIdx];
                        if (unitCost <= 0) continue;

                        ref StationStore dst = ref storage[i];
                        double slotRoom = dst.max - dst.count;
                        if (slotRoom <= 0) continue;

                        // The bonus lowers the points each unit costs. Example: unit cost 10 and
                        // multiplier 1.25 give 8. A fraction of 20 then buys 2 units, spends 16
                        // and leaves 4.
                        double slotCost = unitCost / materialIncMul;
                        double accumulatedPoints = state.materialPartial[outIdx];
                        double want = Math.Floor(accumulatedPoints / slotCost);
                        // Output is limited to free room in the slot. Points that do not fit stay
                        // in the fraction instead of being lost.
                        if (want > slotRoom) want = slotRoom;
                        if (want <= 0) continue;

                        int produced = (int)want;
                        dst.count += produced;
                        double spent = produced * slotCost;
                        state.materialPartial[outIdx] = Math.Max(0, state.materialPartial[outIdx] - spent);
                        made += produced;
                        producedPairs = AddCount(producedPairs, dst.itemId, produced);
                        materialUsedPoints += spent;
                    }
                }
                // unusedPoints is the credit of the matrices taken minus the points turned into
                // materials, never below zero. It is what is left over this tick.
                state.unusedPoints = Math.Max(0, consume * matrixPoints - materialUsedPoints);

                state.consumedMatrices = consume;
                state.producedTotal = made;
                pointsSpent = materialUsedPoints;

                // 产出不为 0 才登记生产；消耗只要本帧真消耗了就登记。
                if (consume > 0)
                    RegisterConsume(consumeRegister, matrixId, consume);
                if (made > 0 && producedPairs != null && productRegister != null)
                    for (int p = 0; p < producedPairs.Length; p += 2)
                        RegisterProduce(productRegister, producedPairs[p], producedPairs[p + 1]);

                state.active = true;
            }
            LogDiagnostic(station, state, "已结算", $"第1格={matrixId} 槽内存量={storage[MatrixSlot].count} 单价={matrixPoints:0.##} " +
                        $"需算力={need:0.##} 用掉算力={pointsSpent:0.##} 材料种数={state.activeKinds} " +
                        $"本帧消耗={consume} 本帧产出={state.producedTotal}");
            // 纠错级别：消耗明细只在「本帧真的在跑」时才留一条，
            // 让人看见哪些槽这一帧消耗、哪些槽这一帧累积
            if (ModConfig.VerboseLog.Value)
                if (consume > 0 || state.producedTotal > 0)
                    LogSlotDetail(station, storage, lastOutput, partialPointsAt,
                                  costAt, consume, state);
        }

        /// <summary>
        /// 详细日志：把每个材料槽这一帧的单价、累积点数和可换数量摊开来看。
        /// </summary>
        private static void LogSlotDetail(StationComponent station, StationStore[] storage,
                                          int lastOutput, double[] materialPoints,
                                          double[] unitCost, int consumed,
                                          State state)
        {
            // The flag is checked again here so the method is safe to call from anywhere.
            if (!ModConfig.VerboseLog.Value) return;
            StringBuilder sb = new StringBuilder();
            sb.Append($"[槽位明细] 塔{station.id} 本帧消耗矩阵={consumed} 产出={state.producedTotal} " +
                      $"storage.Length={storage.Length} lastOutput下标={lastOutput}");
            for (int i = OutputSlotFirst; i <= lastOutput; i++)
            {
                int outIdx = i - 1;
                StationStore slot = storage[i];
                double cost = unitCost[outIdx];
                sb.Append($"\n    第{i + 1}格 itemId={slot.itemId} " +
                          $"数量={slot.count}/{slot.max} " +
                          $"单价={cost:0.##} 累积点数={materialPoints[outIdx]:0.##} " +
                          $"可换={(cost > 0 ? Math.Floor(materialPoints[outIdx] / cost) : 0)}");
            }
            DarkFogWorkshop.Log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// 诊断：每 120 帧（约 2 秒）打印一次当前阶段和消耗/产出状态。
        /// </summary>
        private static void LogDiagnostic(StationComponent station, State state,
                                          string stage, string extra)
        {
            if (!ModConfig.DiagnosticLog.Value) return;
            // Throttled per station: at most one line per 120 game ticks. Messages from other
            // stages within that window are dropped, not queued.
            if (GameMain.gameTick - state.lastDiagTick < 120) return;
            state.lastDiagTick = GameMain.gameTick;

            DarkFogWorkshop.Log.LogInfo(
                $"[诊断] 塔{station.id} 阶段={stage} {extra} " +
                $"每分钟算力={CreditPerMinute():0.##} " +
                $"消耗矩阵={state.consumedMatrices} 产出={state.producedTotal} " +
                $"材料种数={state.activeKinds}");
        }

        /// <summary>在 (kind,count)(kind,count)… 里加一笔计数。能就地加就地加，
        /// 找不到就返回一个新的（更长的）数组。</summary>
        private static int[] AddCount(int[] pairs, int itemId, int count)
        {
            // Pairs are stored flat as id, count, id, count. Example: adding (5202, 3) to [5201,
            // 2] gives [5201, 2, 5202, 3]. Adding (5201, 1) then changes the first count to 3 in
            // place.
            if (pairs == null) return new[] { itemId, count };
            for (int i = 0; i < pairs.Length; i += 2)
                if (pairs[i] == itemId) { pairs[i + 1] += count; return pairs; }
            var grown = new int[pairs.Length + 2];   // 物品种类少、不常走到这里
            Array.Copy(pairs, grown, pairs.Length);
            grown[pairs.Length] = itemId;
            grown[pairs.Length + 1] = count;
            return grown;
        }

        /// <summary>登记一笔消耗。</summary>
        private static void RegisterConsume(int[] consumeRegister, int itemId, int count)
        {
            // Ids of 0 or less, or past the end of the register, are ignored. The increment is
            // done under a lock on the register array.
            if (consumeRegister == null || itemId <= 0 || itemId >= consumeRegister.Length) return;
            lock (consumeRegister) { consumeRegister[itemId] += count; }
        }
        /// <summary>登记一笔生产。</summary>
        private static void RegisterProduce(int[] productRegister, int itemId, int count)
        {
            if (productRegister == null || itemId <= 0 || itemId >= productRegister.Length) return;
            lock (productRegister) { productRegister[itemId] += count; }
        }

        /// <summary>每分钟算力 = U × 科技速度 × 速度倍率。
        /// 这个数也用来更新面板，必须放在同一个位置。</summary>
        internal static double CreditPerMinute()
        {
            // U times Y times the speed multiplier, floored at 0. Tick's budget and the panel
            // rates both come from this one value, so they always agree.
            double credit = ModConfig.MatrixPointPerMinute.Value
                          * TechSpeedScale() * ModConfig.SpeedMultiplier.Value;
            return credit > 0 ? credit : 0;
        }

        /// <summary>每帧按这个数外加，单种材料的 U × Y 按帧分摊。</summary>
        internal static double BudgetPerTick()
        {
            return CreditPerMinute() / TicksPerMinute;
        }

        /// <summary>Y：矩阵转化算力速度。开启时取游戏的研究速度；
        /// 取不到就退回配置里的百分比。</summary>
        internal static double TechSpeedScale()
        {
            if (ModConfig.UseGameTechSpeed.Value)
                try
                {
                    // The game's techSpeed is returned as the factor itself. Example: 3 gives Y =
                    // 3, which the panel shows as 300%. A value of 0, or an exception, falls back
                    // to the configured percent.
                    int techSpeed = GameMain.history != null ? GameMain.history.techSpeed : 0;
                    if (techSpeed > 0) return techSpeed;
                }
                catch (Exception) { /* 取不到就退而求其次 */ }
            // The configured percent is clamped to at least 1 before dividing. Example: 150 gives
            // 1.5, and 0 gives 0.01.
            return Math.Max(1, ModConfig.TechSpeedPercent.Value) / 100.0;
        }

        /// <summary>矩阵槽的增产剂等级：0..10；0 表示未喷涂。</summary>
        internal static int IncLevelOf(in StationStore matrixSlot)
        {
            int count = matrixSlot.count;
            if (count <= 0 || matrixSlot.inc <= 0) return 0;
            // The level is the average proliferator points per matrix in the stack, using integer
            // division. Example: 10 matrices with inc 43 give level 4. The result is clamped to
            // 0–10.
            int lv = matrixSlot.inc / count;
            if (lv < 0) return 0;
            if (lv > IncLevelMax) return IncLevelMax;
            return lv;
        }

        /// <summary>
        /// 拆坨消耗矩阵（含增产剂点数）：扣掉 consume 枚及其对应的 inc，剩下的保留在槽里。
        /// </summary>
        internal static void ConsumeMatrixWithInc(ref StationStore matrixSlot, int consume)
        {
            // Removing nothing is a no-op. An unsprayed or empty stack just loses count and has
            // inc set to 0.
            if (consume <= 0) return;
            int oldCount = matrixSlot.count;
            int oldInc = matrixSlot.inc;
            if (oldCount <= 0 || oldInc <= 0)
            {
                matrixSlot.count = Math.Max(0, oldCount - consume);
                matrixSlot.inc = 0;
                return;
            }
            // Per-item inc is integer division, and the leftover remainder is paid out only where
            // it goes beyond one point per matrix left in the slot. Example: count 10, inc 25,
            // consume 3 gives perItem 2, remainder 5 - 7 < 0, so 6 is removed and inc 19 stays.
            // With consume 8, remainder 5 - 2 = 3, so 19 is removed and 6 stays.
            int perItem = oldInc / oldCount;
            int remainder = oldInc - perItem * oldCount;
            int newCount = Math.Max(0, oldCount - consume);
            remainder -= newCount;
            int newInc = remainder > 0
                ? perItem * consume + remainder
                : perItem * consume;
            matrixSlot.count = newCount;
            matrixSlot.inc = Math.Max(0, oldInc - newInc);
        }

        /// <summary>
        /// 游戏「额外产出」表里该等级的加成比例；0 级或取不到时返回 0。
        /// </summary>
        internal static double IncBonusRatio(int level)
        {
            if (level <= 0) return 0;
            try
            {
                // Levels past the end of the game table use its last entry. A negative entry, or
                // any exception while reading the table, counts as no bonus.
                if (level >= Cargo.incTableMilli.Length) level = Cargo.incTableMilli.Length - 1;
                double r = Cargo.incTableMilli[level];
                return r > 0 ? r : 0;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// 矩阵槽增产剂等级对材料产出的放大系数：1 + 额外产出比例。
        /// </summary>
        internal static double IncOutputMultiplier(StationComponent station)
        {
            StationStore[] storage = station?.storage;
            if (storage == null || storage.Length == 0) return 1;
            // Returns 1 plus the table ratio for the slot-0 level, so an unsprayed or missing
            // matrix slot gives exactly 1.
            return 1 + IncBonusRatio(IncLevelOf(storage[MatrixSlot]));
        }

        /// <summary>科学矩阵的点数；不是科学矩阵返回 0。</summary>
        internal static double MatrixPointsOf(int itemId)
        {
            // Only these six item ids have matrix points, each read from its own config entry.
            // Every other id returns 0, which callers treat as not a science matrix.
            switch (itemId)
            {
                case 6001: return ModConfig.ElectromagneticMatrixPoints.Value;
                case 6002: return ModConfig.EnergyMatrixPoints.Value;
                case 6003: return ModConfig.StructureMatrixPoints.Value;
                case 6004: return ModConfig.InformationMatrixPoints.Value;
                case 6005: return ModConfig.GravityMatrixPoints.Value;
                case 6006: return ModConfig.UniverseMatrixPoints.Value;
                default: return 0;
            }
        }

        /// <summary>黑雾材料统一折成「科学矩阵点」，用同一把尺子提供点数。</summary>
        internal static double MaterialPointsOf(int itemId)
        {
            int p;
            switch (itemId)
            {
                case DarkFogMatrixId:          p = ModConfig.DarkFogMatrixPoints.Value; break;
                case SiliconNeuronId:          p = ModConfig.SiliconNeuronPoints.Value; break;
                case MatterReassemblerId:      p = ModConfig.MatterReassemblerPoints.Value; break;
                case NegentropySingularityId:  p = ModConfig.NegentropySingularityPoints.Value; break;
                case CoreElementId:            p = ModConfig.CoreElementPoints.Value; break;
                case EnergyFragmentId:         p = ModConfig.EnergyFragmentPoints.Value; break;
                default: return 0;
            }
            // A configured value of 0 or less turns that material off, so it no longer counts as a
            // material.
            if (p <= 0) return 0;

            // The configured points are scaled by ExchangeFactor and then floored at 1. Example: 5
            // × 0.1 = 0.5 is raised to 1, so no enabled material can cost below one point.
            double point = p * ModConfig.ExchangeFactor.Value;
            return Math.Max(MinPointsPerMaterial, point);
        }

        internal static bool IsDarkFogMaterial(int itemId)
        {
            return MaterialPointsOf(itemId) > 0;
        }

        internal static bool IsScienceMatrix(int itemId)
        {
            return MatrixPointsOf(itemId) > 0;
        }

        internal static bool IsMatrixDemanded(StationComponent station)
        {
            StationStore[] storage = station?.storage;
            return storage != null && storage.Length != 0
                && storage[MatrixSlot].localLogic == ELogisticStorage.Demand;
        }

        /// <summary>第 1 格是本地需求的科学矩阵，第 2~4 格里至少有一种黑雾材料。</summary>
        internal static bool IsWorkshopShape(StationComponent station)
        {
            StationStore[] storage = station?.storage;
            if (storage == null || storage.Length <= 1) return false;
            if (storage[MatrixSlot].localLogic != ELogisticStorage.Demand) return false;
            if (!IsScienceMatrix(storage[MatrixSlot].itemId)) return false;
            // Only slots 1 to 3 are checked, within the storage length, whatever the configured
            // material slot limit is.
            int check = Math.Min(OutputSlotFirst + 2, storage.Length - 1);
            for (int i = OutputSlotFirst; i <= check; i++)
                if (IsDarkFogMaterial(storage[i].itemId)) return true;
            return false;
        }

        internal static int CountMaterials(StationComponent station)
        {
            StationStore[] storage = station?.storage;
            if (storage == null) return 0;
            // Counts recognised materials over the same configured slot range Tick uses, so the
            // panel's kind count matches the slots that get a budget.
            int lastOutput = OutputSlotLastIndex(storage);
            int n = 0;
            for (int i = OutputSlotFirst; i <= lastOutput; i++)
                if (IsDarkFogMaterial(storage[i].itemId)) n++;
            return n;
        }

        // ---- 面板上显示选中运输塔的详情 ----
        internal static string DescribeDetail(StationComponent station)
        {
            StationStore[] storage = station?.storage;
            StringBuilder sb = new StringBuilder();
            double perMinute = CreditPerMinute();

            int materials = CountMaterials(station);
            double matrixPoint = storage != null && storage.Length != 0
                ? MatrixPointsOf(storage[MatrixSlot].itemId) : 0;
            // The same CreditPerMinute, multiplier and level that Tick uses feed this text, so the
            // rates shown follow the live settings.
            double incMul = IncOutputMultiplier(station);
            int incLv = storage != null && storage.Length != 0
                ? IncLevelOf(storage[MatrixSlot]) : 0;
            double techPct = TechSpeedScale() * 100.0;

            if (storage != null && storage.Length != 0)
            {
                int matrixId = storage[MatrixSlot].itemId;

                // 游戏动态显示的 Y：矩阵转化算力速度
                sb.AppendLine(Line(DarkFogWorkshop.Tr("当前矩阵转化算力速度 Y ", "current matrix conversion speed Y ")
                    + $"{techPct:0.#}%" +
                    $"  ( {DarkFogWorkshop.Tr("升级「研究速度」可提升", "upgrade Research Speed")} )"));
                // 游戏动态显示的 U × Y：单种材料每分钟算力
                sb.AppendLine(Line(DarkFogWorkshop.Tr("单种材料每分钟算力 ", "per-material per-minute credit ")
                    + $"= U {ModConfig.MatrixPointPerMinute.Value} × Y {techPct:0.#}%" +
                    $" = {perMinute:0.##}"));
                sb.AppendLine(Line(DarkFogWorkshop.Tr("黑雾工坊初始算力 U 可在配置文件中修改",
                    "U is the base credit, configurable in the config file")));

                sb.AppendLine();
                // 第 1 行 = “消耗的物品” + “每种材料的消耗速度”，
                // 这类消耗物品，每种消耗速度都是一样的
                sb.AppendLine(Line(DarkFogWorkshop.Tr("第 1 槽位", "Slot 1")
                    + " ( " + Consume(DarkFogWorkshop.Tr("消耗", "input")) + " ) : " + ItemLabel(matrixId)));
                if (matrixPoint > 0 && materials > 0)
                {
                    // Matrices per minute for one material is credit divided by matrix points.
                    // Example: credit 60 and 10 points give 6 per minute, and 3 materials give 18
                    // per minute in total.
                    double singleConsume = perMinute / matrixPoint;
                    sb.AppendLine(Line(DarkFogWorkshop.Tr("消耗速度 ", "consume ")
                        + $"{singleConsume:0.##}" + DarkFogWorkshop.Tr("/分钟", "/min") +
                        " ( " + DarkFogWorkshop.Tr("单种", "single") + " )  "
                        + DarkFogWorkshop.Tr("合计 ", "total ")
                        + $"{singleConsume * materials:0.##}" + DarkFogWorkshop.Tr("/分钟", "/min") +
                        " ( " + materials + DarkFogWorkshop.Tr("种合计", " kinds") + " )"));
                }
                else
                    sb.AppendLine(Line(DarkFogWorkshop.Tr("消耗速度 0/分钟 ( 材料未在兑换 )",
                        "consume 0/min ( idle )")));

                // 增产剂说明：是否喷了增产剂，决定额外产出是多少
                if (incMul > 1)
                {
                    sb.AppendLine(Line(DarkFogWorkshop.Tr("科学矩阵已喷涂增产剂：", "Matrix proliferated: ")
                        + Produce(DarkFogWorkshop.Tr("额外产出", "extra output"))
                        + $" +{(incMul - 1) * 100:0.#}%" +
                        DarkFogWorkshop.Tr($" ( 等级 {incLv} )", $" ( lv {incLv} )") +
                        DarkFogWorkshop.Tr($" → 转化 ×{incMul:0.###} 黑雾材料", $" -> x{incMul:0.###} dark fog material")));
                }
                else
                {
                    sb.AppendLine(Line(DarkFogWorkshop.Tr("科学矩阵若喷涂增产剂可获得",
                        "Spraying the slot-1 matrix grants ")
                        + Produce(DarkFogWorkshop.Tr("额外产出", "extra output"))
                        + DarkFogWorkshop.Tr("黑雾材料", " dark fog material")));
                }
            }

            // This runs even when storage is empty, but the loop then has nothing to show and the
            // "no material" line is printed.
            if (storage != null)
            {
                int lastOutput = OutputSlotLastIndex(storage);
                bool any = false;
                for (int i = OutputSlotFirst; i <= lastOutput; i++)
                {
                    double matPoint = MaterialPointsOf(storage[i].itemId);
                    if (matPoint <= 0) continue;
                    any = true;
                    sb.AppendLine();
                    // 第 i+1 行 = “产出的物品” + “每种物品的产出速度”
                    sb.AppendLine(Line(DarkFogWorkshop.Tr($"第 {i + 1} 槽位", $"Slot {i + 1}")
                        + " ( " + Produce(DarkFogWorkshop.Tr("产出", "output")) + " ) : "
                        + ItemLabel(storage[i].itemId)));
                    // Output per minute is credit times the bonus multiplier divided by the
                    // material's points. Example: 60 × 1.25 / 10 = 7.5 per minute.
                    sb.AppendLine(Line(DarkFogWorkshop.Tr("转化速度 ", "convert ")
                        + $"{perMinute * incMul / matPoint:0.##}" + DarkFogWorkshop.Tr("/分钟", "/min")));
                }
                if (!any)
                {
                    sb.AppendLine();
                    sb.AppendLine(Line(DarkFogWorkshop.Tr("( 第 2 格起还没有放黑雾材料 )",
                        "( no dark fog material in slot 2+ )")));
                }
            }

            sb.AppendLine();
            // The reference table always lists all six matrices and all six materials with their
            // current points, whatever the station holds.
            sb.AppendLine(Line(TableHeader2()));
            sb.AppendLine(Line(TableRow2(6001, MatrixPointsOf(6001))));
            sb.AppendLine(Line(TableRow2(6002, MatrixPointsOf(6002))));
            sb.AppendLine(Line(TableRow2(6003, MatrixPointsOf(6003))));
            sb.AppendLine(Line(TableRow2(6004, MatrixPointsOf(6004))));
            sb.AppendLine(Line(TableRow2(6005, MatrixPointsOf(6005))));
            sb.AppendLine(Line(TableRow2(6006, MatrixPointsOf(6006))));
            sb.AppendLine(Line(TableBlankRow()));
            sb.AppendLine(Line(TableSectionHeader(
                DarkFogWorkshop.Tr("黑雾材料", "Dark fog"), DarkFogWorkshop.Tr("算力", "Pts"))));
            sb.AppendLine(Line(TableRow2(EnergyFragmentId, MaterialPointsOf(EnergyFragmentId))));
            sb.AppendLine(Line(TableRow2(DarkFogMatrixId, MaterialPointsOf(DarkFogMatrixId))));
            sb.AppendLine(Line(TableRow2(SiliconNeuronId, MaterialPointsOf(SiliconNeuronId))));
            sb.AppendLine(Line(TableRow2(NegentropySingularityId, MaterialPointsOf(NegentropySingularityId))));
            sb.AppendLine(Line(TableRow2(MatterReassemblerId, MaterialPointsOf(MatterReassemblerId))));
            sb.AppendLine(Line(TableRow2(CoreElementId, MaterialPointsOf(CoreElementId))));

            sb.AppendLine();
            sb.AppendLine(Line(DarkFogWorkshop.Tr("Tips: 各物品算力可在配置文件中修改",
                "Tips: point values are configurable in the config file")));

            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        // ---- 兑换表对齐辅助 ----
        // 两列：物品名 + 算力。
        // 物品名字段统一到 NameFieldUnits 显示格宽（名字不够就补空格），
        // 再用制表符推到数值列，形成一张规整表格。

        private static string TableHeader2()
        {
            return Cell2(DarkFogWorkshop.Tr("科学矩阵", "Matrix"), DarkFogWorkshop.Tr("算力", "Pts"), false);
        }
        private static string TableRow2(int itemId, double value)
        {
            return Cell2(ItemLabel(itemId), ValueText(value), true);
        }
        private static string TableSectionHeader(string name, string value)
        {
            return Cell2(name, value, false);
        }

        /// <summary>两段表格之间的空行。</summary>
        private static string TableBlankRow()
        {
            // A lone tab gives the blank row the same tab structure as the data rows.
            return "\t";
        }

        /// <summary>生成一行「物品名 ｜ 数值」式的两列：名字按显示格数补空格，
        /// 至少留 NameValueGapSpaces 个空格，再用 <c>\t</c> 推到数值列。</summary>
        private static string Cell2(string name, string valueText, bool hasIcon)
        {
            string rawName = StripIconTags(name);
            int nameUnits = DisplayUnits(rawName);
            // Icon width is added only for rows that ask for it and whose label actually had a tag
            // removed.
            if (hasIcon && name.Length > rawName.Length)
                nameUnits += IconUnits;                  // 图标约 4 个显示格

            // The name is padded to 24 display units, with at least 4 spaces. Example: "Matrix" is
            // 6 units, so it gets 18 spaces before the tab.
            int gap = Math.Max(NameValueGapSpaces, NameFieldUnits - nameUnits);
            return name + new string(' ', gap) + "\t" + valueText;
        }

        /// <summary>显示格计数：汉字 2 格、其余 1 格。</summary>
        private static int DisplayUnits(string text)
        {
            int n = 0;
            for (int i = 0; i < text.Length; i++)
                n += text[i] > 0x2000 ? 2 : 1;           // CJK 汉字占 2 格
            return n;
        }

        /// <summary>在行首放一个放大字号的窄空格，用来撑开行距。</summary>
        private static string Line(string content)
        {
            // round(14 × 1.5) = 21, so each line starts with a thin space at size 21, which sets
            // the line height.
            int size = (int)Math.Round(BaseFontSize * LineHeightScale);
            return $"<size={size}>\u2009</size>{content}";
        }

        private static string Produce(string text)
        {
            return "<color=" + ProduceColor + ">" + text + "</color>";
        }

        private static string Consume(string text)
        {
            return "<color=" + ConsumeColor + ">" + text + "</color>";
        }

        /// <summary>物品图标标签 + 物品名；取不到图标就只用名字。</summary>
        internal static string ItemLabel(int itemId)
        {
            string icon = TryGetIconTag(itemId);
            string name = DarkFogWorkshop.ItemName(itemId);
            return icon == null ? name : icon + name;
        }

        private static string TryGetIconTag(int itemId)
        {
            string cached;
            // Lookups that failed are cached as null too, so each item id is looked up by
            // reflection at most once.
            if (iconTagCache.TryGetValue(itemId, out cached)) return cached;

            string tag = null;
            try
            {
                ItemProto proto = LDB.items.Select(itemId);
                if (proto != null)
                {
                    // The tag is read by reflection from a public instance field named
                    // iconTagString. A missing field or an empty value leaves the tag null.
                    FieldInfo field = proto.GetType().GetField("iconTagString",
                        BindingFlags.Instance | BindingFlags.Public);
                    if (field != null)
                    {
                        string value = field.GetValue(proto) as string;
                        if (!string.IsNullOrEmpty(value)) tag = value;
                    }
                }
            }
            catch (Exception e)
            {
                DarkFogWorkshop.Log.LogInfo(
                    $"[提示] 取物品 {itemId} 图标标签失败（将用纯名字）：{e.GetType().Name}");
            }
            iconTagCache[itemId] = tag;
            return tag;
        }

        private static string ValueText(double value)
        {
            // Points are shown truncated to whole numbers, for example 2.9 shows as 2. A value of
            // 0 or less shows as a dash.
            return value > 0 ? ((long)value).ToString() : "—";
        }

        internal static string DescribeTableMetrics()
        {
            return string.Empty;
        }

        /// <summary>去掉文本里完整的图标标签（<c>\...;</c>）；未闭合的残缺标签保持原样。</summary>
        internal static string StripIconTags(string text)
        {
            // Text without a backslash is returned as it is, and null becomes an empty string.
            if (string.IsNullOrEmpty(text) || text.IndexOf('\\') < 0) return text ?? string.Empty;
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\\')
                {
                    // A tag runs from a backslash to the next semicolon. Example: "\abc;Name"
                    // becomes "Name". A backslash with no semicolon after it is kept as a normal
                    // character.
                    int close = text.IndexOf(';', i + 1);
                    if (close > i)
                    {
                        // 跳过完整标签，含最后的 ';'
                        i = close;
                        continue;
                    }
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }
    }
}
