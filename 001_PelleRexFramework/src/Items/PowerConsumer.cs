namespace PelleRex.Framework.Items;

/// <summary>
/// 读一个实体的电力消费者：所在电网的供电比例与当前需求。
/// </summary>
public static class PowerConsumer
{
    /// <summary>
    /// True with the served share of the entity's network when the entity has a live consumer.
    /// With requireWorking, the consumer must also sit on a network; without it, an unconnected
    /// consumer reads as served at 0.
    /// </summary>
    public static bool TryGetServed(PlanetFactory factory, ref EntityData entity, out float share, bool requireWorking)
    {
        share = 0f;
        PowerSystem ps = factory != null ? factory.powerSystem : null;
        if (ps == null || ps.consumerPool == null || entity.powerConId <= 0 || entity.powerConId >= ps.consumerPool.Length)
        {
            return false;
        }
        ref PowerConsumerComponent c = ref ps.consumerPool[entity.powerConId];
        if (c.id != entity.powerConId)
        {
            return false;
        }
        if (c.networkId <= 0 || ps.networkServes == null || c.networkId >= ps.networkServes.Length)
        {
            return !requireWorking;
        }
        share = ps.networkServes[c.networkId];
        return true;
    }

    /// <summary>Energy per tick: what the consumer asks for now, else its working draw; 0 without a consumer.</summary>
    public static long RequiredEnergy(PlanetFactory factory, ref EntityData entity, bool current)
    {
        PowerSystem ps = factory != null ? factory.powerSystem : null;
        if (ps == null || ps.consumerPool == null || entity.powerConId <= 0 || entity.powerConId >= ps.consumerPool.Length)
        {
            return 0;
        }
        ref PowerConsumerComponent c = ref ps.consumerPool[entity.powerConId];
        if (c.id != entity.powerConId)
        {
            return 0;
        }
        return current ? c.requiredEnergy : c.workEnergyPerTick;
    }
}
