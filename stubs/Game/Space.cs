// Stand-in for the game's universe: double-precision positions, stars, planets and their astro
// poses, the space sector with its enemies and hives, combat stats and damage, and the Dyson
// swarm and sphere. Written from the mod's callers; the game itself is not here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public struct VectorLF3
{
    public double x, y, z;

    public VectorLF3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);

    public VectorLF3 normalized
    {
        get
        {
            double m = magnitude;
            return m > 1e-12 ? new VectorLF3(x / m, y / m, z / m) : default;
        }
    }

    public static VectorLF3 Cross(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static VectorLF3 operator *(VectorLF3 a, double d) => new VectorLF3(a.x * d, a.y * d, a.z * d);
    public static explicit operator VectorLF3(Vector3 v) => new VectorLF3(v.x, v.y, v.z);
    public static explicit operator Vector3(VectorLF3 v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
}

public static class Maths
{
    /// <summary>Rotates v by q in double precision.</summary>
    public static VectorLF3 QRotateLF(Quaternion q, VectorLF3 v)
    {
        var u = new VectorLF3(q.x, q.y, q.z);
        VectorLF3 t = VectorLF3.Cross(u, v) * 2.0;
        return v + t * q.w + VectorLF3.Cross(u, t);
    }
}

public struct AstroData
{
    public VectorLF3 uPos;
    public Quaternion uRot;
}

public class StarData
{
    public int index;
    public int astroId;
    public VectorLF3 uPosition;
    public PlanetData[] planets;
    public int planetCount;
}

public class PlanetData
{
    public int id;
    public int astroId;
    public string name;
    public StarData star;
    public VectorLF3 uPosition;
    public int waterItemId;
    public int[] gasItems;
    public float windStrength = 1f;
    public PlanetData orbitAroundPlanet;
    public PlanetFactory factory;
}

/// <summary>Astro poses by astro ID (a star is its number times 100, its planets follow) and the
/// loaded factory of each planet astro.</summary>
public class GalaxyData
{
    public StarData[] stars;
    public AstroData[] astrosData = new AstroData[1000];
    public PlanetFactory[] astrosFactory = new PlanetFactory[1000];
}

public interface IPoolElement
{
    int ID { get; set; }
}

/// <summary>Slots from 1 up to cursor; a slot whose ID differs from its index is free.</summary>
public class DataPool<T> where T : struct, IPoolElement
{
    public T[] buffer = new T[16];
    public int cursor = 1;

    public int Add(T item)
    {
        int id = Pools.Next(ref buffer, ref cursor);
        item.ID = id;
        buffer[id] = item;
        return id;
    }
}

public struct CombatStat : IPoolElement
{
    public int id;
    public int hp;
    public int hpMax;
    public int ID { get => id; set => id = value; }
}

public enum ETargetType { None, Enemy }

public struct SkillTarget
{
    public ETargetType type;
    public int id;
    public int astroId;
}

public struct EnemyData
{
    public int id;
    public int protoId;
    public int astroId;
    public int originAstroId;
    public bool isInvincible;
    public bool isSpace;
    public int dfRelayId;
    public VectorLF3 pos;
    public int combatStatId;
    public byte stateFlags;
}

public struct EnemyUnitComponent : IPoolElement
{
    public int id;
    public int enemyId;
    public int ID { get => id; set => id = value; }
}

/// <summary>A hive structure (core, turret, node ...).</summary>
public struct EnemyBuilderComponent : IPoolElement
{
    public int id;
    public int enemyId;
    public int ID { get => id; set => id = value; }
}

/// <summary>Ports of one formation; a port holding 1 keeps a dormant unit, 2 an active one.</summary>
public class EnemyFormation
{
    public byte[] units;
    public int portCount;
    public int unitCount;
}

public struct CraftData
{
    public int id;
}

/// <summary>Combat stats and the damage that reaches them.</summary>
public class SkillSystem
{
    public DataPool<CombatStat> combatStats = new DataPool<CombatStat>();

    /// <summary>Lowers the target enemy's hp; the enemy dies in its owner's next tick.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageObject(int damage, int slice, ref SkillTarget target, ref SkillTarget caster)
    {
        if (target.type != ETargetType.Enemy || damage <= 0) return;
        EnemyData[] pool = SpaceSector.IsPlanetAstro(target.astroId)
            ? GameMain.data.galaxy.astrosFactory[target.astroId]?.enemyPool
            : GameMain.data.spaceSector.enemyPool;
        if (pool == null || target.id <= 0 || target.id >= pool.Length || pool[target.id].id != target.id) return;
        int sid = pool[target.id].combatStatId;
        if (sid > 0) combatStats.buffer[sid].hp -= damage;
    }

    /// <summary>Puts the enemy into a pool with a combat stat of hp.</summary>
    internal int AddEnemy(ref EnemyData[] pool, ref int cursor, EnemyData e, int hp)
    {
        int id = Pools.Next(ref pool, ref cursor);
        e.id = id;
        e.combatStatId = combatStats.Add(new CombatStat { hp = hp, hpMax = hp });
        pool[id] = e;
        return id;
    }
}

/// <summary>A hive of one star: dormant units wait in formation ports until activated.</summary>
public class EnemyDFHiveSystem
{
    public EnemyFormation[] forms;
    public DataPool<EnemyUnitComponent> units = new DataPool<EnemyUnitComponent>();
    public DataPool<EnemyBuilderComponent> cores = new DataPool<EnemyBuilderComponent>();
    public DataPool<EnemyBuilderComponent> turrets = new DataPool<EnemyBuilderComponent>();
    public DataPool<EnemyBuilderComponent> gammas = new DataPool<EnemyBuilderComponent>();
    public DataPool<EnemyBuilderComponent> nodes = new DataPool<EnemyBuilderComponent>();
    public DataPool<EnemyBuilderComponent> connectors = new DataPool<EnemyBuilderComponent>();
    public DataPool<EnemyBuilderComponent> replicators = new DataPool<EnemyBuilderComponent>();
    public DataPool<EnemyBuilderComponent> builders = new DataPool<EnemyBuilderComponent>();
    public DataPool<EnemyBuilderComponent> tinders = new DataPool<EnemyBuilderComponent>();
    public EnemyDFHiveSystem nextSibling;
    public int hiveAstroId;
    public int rootEnemyId;
    public StarData starData;
    internal SpaceSector sector;

    /// <summary>Brings the dormant unit of a formation port into space; returns its unit ID, or 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int ActivateUnit(int formIndex, int portIndex, long tick)
    {
        EnemyFormation form = forms[formIndex];
        if (form.units[portIndex] != 1) return 0;
        form.units[portIndex] = 2;
        int enemyId = sector.AddEnemy(new EnemyData
        {
            protoId = 8112, astroId = hiveAstroId, originAstroId = hiveAstroId, isSpace = true,
            pos = new VectorLF3(portIndex * 100.0, 0, 0), stateFlags = 0x80,
        }, 20000);
        return units.Add(new EnemyUnitComponent { enemyId = enemyId });
    }
}

public class SpaceSector
{
    public EnemyData[] enemyPool = new EnemyData[64];
    public int enemyCursor = 1;
    public EnemyDFHiveSystem[] dfHives;
    public EnemyDFHiveSystem[] dfHivesByAstro = new EnemyDFHiveSystem[64];
    public CraftData[] craftPool = new CraftData[16];
    public SkillSystem skillSystem = new SkillSystem();
    internal readonly Dictionary<int, AstroData> hiveAstros = new Dictionary<int, AstroData>();

    public static bool IsSectorAstro(int astroId) => astroId >= 1000000;

    public static bool IsPlanetAstro(int astroId) => astroId > 0 && astroId < 1000000 && astroId % 100 != 0;

    public bool IsHiveAstro(int astroId) => hiveAstros.ContainsKey(astroId);

    /// <summary>The universe position of a point given in an astro's frame.</summary>
    public void TransformFromAstro_ref(int astroId, ref VectorLF3 upos, ref VectorLF3 lpos)
    {
        AstroData a = IsSectorAstro(astroId) ? hiveAstros[astroId] : GameMain.data.galaxy.astrosData[astroId];
        upos = a.uPos + Maths.QRotateLF(a.uRot, lpos);
    }

    public int AddEnemy(EnemyData e, int hp) => skillSystem.AddEnemy(ref enemyPool, ref enemyCursor, e, hp);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillEnemyFinal(int enemyId, ref CombatStat stat)
    {
        Console.WriteLine("[游戏] 太空敌人 " + enemyId + " 被消灭");
        enemyPool[enemyId] = default;
        stat = default;
    }

    /// <summary>Enemies at 0 hp or less die.</summary>
    internal void GameTick()
    {
        for (int i = 1; i < enemyCursor; i++)
        {
            if (enemyPool[i].id != i || enemyPool[i].combatStatId <= 0) continue;
            ref CombatStat stat = ref skillSystem.combatStats.buffer[enemyPool[i].combatStatId];
            if (stat.hp <= 0) KillEnemyFinal(i, ref stat);
        }
    }
}

public struct SailOrbit
{
    public int id;
    public bool enabled;
    public float radius;
    public Vector3 up;
}

public struct SailBullet
{
    public float maxt;
    public float t;
    public Vector3 lBegin;
    public VectorLF3 uBegin;
    public VectorLF3 uEnd;
    public Vector3 uEndVel;
}

public struct DysonRocket
{
    public int planetId;
    public VectorLF3 uPos;
    public Quaternion uRot;
    public float uSpeed;
    public Vector3 launch;
    public Vector3 uVel;
}

public class DysonNode
{
    public int id;
    public int rocketsArrived;
}

/// <summary>Sails in flight become swarm sails when their flight time is up.</summary>
public class DysonSwarm
{
    public SailOrbit[] orbits;
    public int orbitCursor;
    public DysonSphere dysonSphere;
    public readonly List<SailBullet> bullets = new List<SailBullet>();
    public int sailCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddBullet(SailBullet bullet, int orbitId)
    {
        if (orbitId <= 0 || orbitId >= orbitCursor || !orbits[orbitId].enabled) return 0;
        bullets.Add(bullet);
        return bullets.Count;
    }

    internal void GameTick()
    {
        for (int i = bullets.Count - 1; i >= 0; i--)
        {
            SailBullet b = bullets[i];
            b.t += 1f / 60f;
            if (b.t >= b.maxt) { bullets.RemoveAt(i); sailCount++; }
            else bullets[i] = b;
        }
    }
}

/// <summary>A star's sphere: one swarm orbit and the nodes marked for automatic rockets.</summary>
public class DysonSphere
{
    public DysonSwarm swarm;
    public float gravity = 3.0e10f;
    public StarData starData;
    public readonly List<DysonNode> autoNodes = new List<DysonNode>();
    public int rocketCount;

    internal DysonSphere(StarData star)
    {
        starData = star;
        swarm = new DysonSwarm { dysonSphere = this, orbits = new SailOrbit[4], orbitCursor = 2 };
        swarm.orbits[1] = new SailOrbit { id = 1, enabled = true, radius = 80000f, up = Vector3.up };
        autoNodes.Add(new DysonNode { id = 1 });
        autoNodes.Add(new DysonNode { id = 2 });
    }

    public int GetAutoNodeCount() => autoNodes.Count;

    public DysonNode GetAutoDysonNode(int index) => autoNodes.Count > 0 ? autoNodes[index % autoNodes.Count] : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddDysonRocket(DysonRocket rocket, DysonNode node)
    {
        if (node == null) return 0;
        node.rocketsArrived++;
        return ++rocketCount;
    }
}
