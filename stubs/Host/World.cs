// What the host prints of the factory, the veins and the enemies, and the enemies it places.
using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Host
{
    internal static class World
    {
        private static string Name(int id) => id > 0 ? LDB.items.Select(id)?.name ?? "物品 " + id : "空";

        private static string Power(long perTick) => perTick * 60 >= 1000000 ? (perTick * 60 / 1e6).ToString("0.##") + " MW" : (perTick * 60 / 1e3).ToString("0.##") + " kW";

        /// <summary>The entity and each of its components.</summary>
        public static string Describe(PlanetFactory f, int id)
        {
            EntityData e = f.entityPool[id];
            var sb = new StringBuilder();
            sb.AppendLine("实体 " + id + "：" + Name(e.protoId) + "（位置 " + e.pos + "）");
            PowerSystem ps = f.powerSystem;
            if (e.stationId > 0)
            {
                StationComponent st = f.transport.stationPool[e.stationId];
                sb.AppendLine("  物流站 #" + st.id + "：运输机 " + st.idleDroneCount + " 空闲 / " + st.workDroneCount + " 工作（上限 " + st.workDroneDatas.Length + "），能量 " + st.energy + " / " + st.energyMax);
                for (int i = 0; i < st.storage.Length; i++)
                {
                    StationStore s = st.storage[i];
                    if (s.itemId > 0) sb.AppendLine("    格 " + i + "：" + Name(s.itemId) + " " + s.count + " / " + s.max + " " + Logic(s.localLogic));
                }
                sb.AppendLine("    需求表：" + string.Join(" ", st.needs.Select(Name)));
            }
            if (e.powerConId > 0)
            {
                PowerConsumerComponent c = ps.consumerPool[e.powerConId];
                sb.AppendLine("  耗电：" + Power(c.requiredEnergy) + "（每 tick " + c.requiredEnergy + "），电网供电 " + (ps.networkServes[c.networkId] * 100).ToString("0") + "%");
            }
            if (e.powerNodeId > 0)
            {
                PowerNodeComponent n = ps.nodePool[e.powerNodeId];
                sb.AppendLine("  电力节点：覆盖半径 " + n.coverRadius + "，画出的覆盖圈 " + ps.renderer.coverArr[n.id].r + (n.isCharger ? "，充电桩，本 tick 请求 " + n.requiredEnergy : ""));
            }
            if (e.powerGenId > 0)
            {
                PowerGeneratorComponent g = ps.genPool[e.powerGenId];
                sb.AppendLine("  发电：" + Power(g.capacityCurrentTick) + "（额定 " + Power(g.genEnergyPerTick) + "），强度 " + g.currentStrength.ToString("0.00") + "，地热 " + g.gthStrength.ToString("0.00") + "，预热 " + g.warmup.ToString("0.00"));
            }
            if (e.labId > 0)
            {
                LabComponent l = f.factorySystem.labPool[e.labId];
                TechProto t = LDB.techs.Select(l.techId);
                sb.AppendLine("  研究站：" + (l.researchMode ? "研究" : "生产") + "，矩阵 " + string.Join(" ", l.matrixServed.Select((m, i) => Name(6001 + i) + "×" + m / 3600)) +
                              (t != null ? "，科技 " + t.name + " " + GameMain.history.techStates[t.ID].hashUploaded + " / " + GameMain.history.techStates[t.ID].hashNeeded : ""));
            }
            if (e.assemblerId > 0)
            {
                AssemblerComponent a = f.factorySystem.assemblerPool[e.assemblerId];
                RecipeExecuteData d = a.recipeExecuteData;
                sb.AppendLine("  制造台：速度 " + (a.speed / 10000f).ToString("0.0#") + "x，配方 " + (LDB.recipes.Select(a.recipeId)?.name ?? "无") +
                              (d == null ? "" : "，原料 " + string.Join(" ", d.requires.Select((r, i) => Name(r) + "×" + a.served[i])) + "，产出 " + string.Join(" ", d.products.Select((r, i) => Name(r) + "×" + a.produced[i]))));
            }
            if (e.inserterId > 0)
            {
                InserterComponent i = f.factorySystem.inserterPool[e.inserterId];
                sb.AppendLine("  分拣器：" + i.pickTarget + " → " + i.insertTarget + "，堆叠 " + (i.canStack ? "是" : "否") + " 取 " + i.stackInput + " 放 " + i.stackOutput + "，往返 " + i.stt + "，延迟 " + i.delay);
            }
            if (e.beltId > 0) sb.AppendLine("  传送带：速度 " + f.cargoTraffic.beltPool[e.beltId].speed + "（每分钟 " + f.cargoTraffic.beltPool[e.beltId].speed * 360 + "）");
            if (e.storageId > 0)
                sb.AppendLine("  储物仓：" + string.Join("，", f.factoryStorage.storagePool[e.storageId].grids.Where(g => g.count > 0).Select(g => Name(g.itemId) + "×" + g.count)));
            if (f.dysonSphere != null && LDB.items.Select(e.protoId)?.Name == "超级电磁-火箭发射器")
            {
                DysonSphere s = f.dysonSphere;
                sb.AppendLine("  戴森球：太阳帆飞行中 " + s.swarm.bullets.Count + "，已入轨 " + s.swarm.sailCount + "；火箭 " + s.rocketCount);
            }
            return sb.ToString();
        }

        private static string Logic(ELogisticStorage l) => l == ELogisticStorage.Supply ? "供应" : l == ELogisticStorage.Demand ? "需求" : "仓储";

        public static string Veins(PlanetFactory f)
        {
            var sb = new StringBuilder();
            foreach (var g in f.veinPool.Take(f.veinCursor).Where(v => v.id > 0).GroupBy(v => v.productId))
                sb.AppendLine("矿脉：" + Name(g.Key) + " ×" + g.Count() + "，储量 " + g.Sum(v => v.amount));
            sb.AppendLine("海洋：" + Name(f.planet.waterItemId) + "；所绕巨星：" + string.Join("，", f.planet.orbitAroundPlanet.gasItems.Select(Name)));
            return sb.ToString();
        }

        public static string Enemies()
        {
            var sb = new StringBuilder();
            SkillSystem ss = GameMain.data.spaceSector.skillSystem;
            foreach (PlanetFactory f in GameMain.data.factories)
                for (int i = 1; i < f.enemyCursor; i++)
                    if (f.enemyPool[i].id == i) sb.AppendLine("地面敌人 " + i + "：HP " + ss.combatStats.buffer[f.enemyPool[i].combatStatId].hp);
            SpaceSector sector = GameMain.data.spaceSector;
            for (int i = 1; i < sector.enemyCursor; i++)
            {
                EnemyData en = sector.enemyPool[i];
                if (en.id == i) sb.AppendLine("太空敌人 " + i + (en.dfRelayId > 0 ? "（中继器）" : "") + "：HP " + ss.combatStats.buffer[en.combatStatId].hp + "，proto " + en.protoId);
            }
            return sb.Length > 0 ? sb.ToString() : "没有敌人\n";
        }

        /// <summary>A ground enemy DIST m from the player (default 50), or a space enemy or relay by
        /// the hive, DIST AU from the planet (default 3).</summary>
        public static string AddEnemy(PlanetFactory f, string kind, int hp, float dist)
        {
            if (kind == "ground")
            {
                var pos = (VectorLF3)(GameMain.mainPlayer.position + new Vector3(0f, 0f, dist < 0 ? 50f : dist));
                int gid = f.AddEnemy(new EnemyData { protoId = 8128, astroId = f.planet.astroId, originAstroId = f.planet.astroId, pos = pos }, hp);
                return "地面敌人 " + gid + " 出现\n";
            }
            SpaceSector sector = GameMain.data.spaceSector;
            EnemyDFHiveSystem hive = sector.dfHives[f.planet.star.index];
            VectorLF3 hivePos = default, zero = default;
            sector.TransformFromAstro_ref(hive.hiveAstroId, ref hivePos, ref zero);
            VectorLF3 world = f.planet.uPosition + new VectorLF3(0, 0, (dist < 0 ? 3f : dist) * 40000.0);
            int id = sector.AddEnemy(new EnemyData
            {
                protoId = kind == "relay" ? 8116 : 8113, astroId = hive.hiveAstroId, originAstroId = hive.hiveAstroId, isSpace = true,
                dfRelayId = kind == "relay" ? 1 : 0, pos = world - hivePos,
            }, hp);
            return (kind == "relay" ? "中继器 " : "太空敌人 ") + id + " 出现\n";
        }
    }
}
