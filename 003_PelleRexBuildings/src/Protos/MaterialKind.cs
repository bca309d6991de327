/*
 * Values run implicitly from 0 (Iron) to 21 (FractalSilicon), so inserting or reordering members
 * shifts every index used against the materials table.
 */
namespace PelleRex.Buildings.Protos
{
    /// <summary>
    /// 游玩模式配方用到的材料。值就是 PlayModeTable.Materials 的下标，顺序与那张表一一对应。
    /// </summary>
    internal enum MaterialKind
    {
        Iron,
        Copper,
        Circuit,
        Gear,
        MagneticCoil,
        Glass,
        Steel,
        Titanium,
        Processor,
        SuperMagneticRing,
        ElectromagneticTurbine,
        QuantumChip,
        ParticleContainer,
        StrangeMatter,
        TitaniumAlloy,
        FrameMaterial,
        GratingCrystal,
        StalagmiteCrystal,
        UnipolarMagnet,
        FireIce,
        Kimberlite,
        FractalSilicon,
    }
}
