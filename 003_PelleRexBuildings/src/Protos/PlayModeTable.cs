using System;

namespace PelleRex.Buildings.Protos
{
    /// <summary>
    /// Display record for one material: its kind plus two names. Because it is a struct, Material
    /// returns a copy, and changing that copy leaves the table untouched.
    /// </summary>
    internal struct MaterialDef
    {
        public MaterialKind Kind;
        public string Chinese;
        public string English;

        public MaterialDef(MaterialKind kind, string chinese, string english)
        {
            Kind = kind;
            Chinese = chinese;
            English = english;
        }
    }

    /// <summary>
    /// One recipe input: Count units of Kind. Validate requires Count to be greater than zero.
    /// </summary>
    internal struct Ingredient
    {
        public MaterialKind Kind;
        public int Count;

        public Ingredient(MaterialKind kind, int count)
        {
            Kind = kind;
            Count = count;
        }
    }

    /// <summary>
    /// One recipe row: the number of units it yields and the inputs it consumes. The fields are
    /// readonly, but Ingredients holds the array that was passed in, so its elements can still be
    /// changed by anyone holding that array.
    /// </summary>
    internal sealed class RecipeSpec
    {
        public readonly Ingredient[] Ingredients;
        public readonly int OutputCount;

        public RecipeSpec(int outputCount, Ingredient[] ingredients)
        {
            OutputCount = outputCount;
            Ingredients = ingredients;
        }
    }

    internal static class PlayModeTable
    {
        /// <summary>
        /// Number of rows every mode must have. It equals the length of ItemNames and of each ModeN
        /// array, and Validate rejects any other length.
        /// </summary>
        public const int ItemCount = 11;
        /// <summary>
        /// Equals the length of Modes, counting the null slot 0. The range checks in this class use
        /// Modes.Length, not this constant.
        /// </summary>
        public const int ModeCount = 7;
        /// <summary>
        /// Names returned by ItemName, with ItemCount entries.
        /// </summary>
        private static readonly string[] ItemNames = new[]
        {
            "超级采矿机", "超级制造机", "远程充电桩", "超级发电机", "超级炮台",
            "超级传送带", "超级分拣器", "超级研究站", "超级黑箱超市",
            "超级电磁-火箭发射器", "太空超级防卫站"
        };
        /// <summary>
        /// The entry at index n must have the kind whose integer value is n. Material checks this
        /// on every lookup and throws if the order is broken.
        /// </summary>
        private static readonly MaterialDef[] Materials = new[]
        {
            new MaterialDef(MaterialKind.Iron, "铁块", "Iron Ingot"),
            new MaterialDef(MaterialKind.Copper, "铜块", "Copper Ingot"),
            new MaterialDef(MaterialKind.Circuit, "电路板", "Circuit Board"),
            new MaterialDef(MaterialKind.Gear, "齿轮", "Gear"),
            new MaterialDef(MaterialKind.MagneticCoil, "磁线圈", "Magnetic Coil"),
            new MaterialDef(MaterialKind.Glass, "玻璃", "Glass"),
            new MaterialDef(MaterialKind.Steel, "钢材", "Steel"),
            new MaterialDef(MaterialKind.Titanium, "钛块", "Titanium Ingot"),
            new MaterialDef(MaterialKind.Processor, "处理器", "Processor"),
            new MaterialDef(MaterialKind.SuperMagneticRing, "超级磁场环", "Super-Magnetic Ring"),
            new MaterialDef(MaterialKind.ElectromagneticTurbine, "电磁涡轮", "Electromagnetic Turbine"),
            new MaterialDef(MaterialKind.QuantumChip, "量子芯片", "Quantum Chip"),
            new MaterialDef(MaterialKind.ParticleContainer, "粒子容器", "Particle Container"),
            new MaterialDef(MaterialKind.StrangeMatter, "奇异物质", "Strange Matter"),
            new MaterialDef(MaterialKind.TitaniumAlloy, "钛合金", "Titanium Alloy"),
            new MaterialDef(MaterialKind.FrameMaterial, "框架材料", "Frame Material"),
            new MaterialDef(MaterialKind.GratingCrystal, "光栅石", "Grating Crystal"),
            new MaterialDef(MaterialKind.StalagmiteCrystal, "刺笋结晶", "Stalagmite Crystal"),
            new MaterialDef(MaterialKind.UnipolarMagnet, "单极磁石", "Unipolar Magnet"),
            new MaterialDef(MaterialKind.FireIce, "可燃冰", "Fire Ice"),
            new MaterialDef(MaterialKind.Kimberlite, "金伯利矿石", "Kimberlite Ore"),
            new MaterialDef(MaterialKind.FractalSilicon, "分形硅石", "Fractal Silicon")
        };

        /// <summary>
        /// Slot 0 is null, so Get(0) returns null and Validate rejects mode 0. Slots 1 to 6 hold
        /// the arrays built by Mode1 to Mode6.
        /// </summary>
        private static readonly RecipeSpec[][] Modes = new RecipeSpec[][]
        {
            null, // 方案0是游戏原版配方，不是可写回的模式。
            Mode1(), Mode2(), Mode3(), Mode4(), Mode5(), Mode6()
        };

        /// <summary>
        /// Returns the name at position index, which must be from 0 to ItemCount - 1; any other
        /// value throws ArgumentOutOfRangeException.
        /// </summary>
        public static string ItemName(int index)
        {
            if (index < 0 || index >= ItemNames.Length) throw new ArgumentOutOfRangeException("index");
            return ItemNames[index];
        }

        /// <summary>
        /// Returns the stored array for modes 0 to 6 without copying it, so any change a caller
        /// makes is seen by every later Get. Mode 0 gives null, so callers must check before
        /// indexing.
        /// </summary>
        public static RecipeSpec[] Get(int mode)
        {
            if (mode < 0 || mode >= Modes.Length) throw new ArgumentOutOfRangeException("mode");
            return Modes[mode];
        }

        /// <summary>
        /// Uses the enum's integer value as the array index, then confirms that the entry found
        /// carries the same kind.
        /// </summary>
        public static MaterialDef Material(MaterialKind kind)
        {
            int index = (int)kind;
            // Rejects an undefined cast value or any value beyond the last table entry.
            if (index < 0 || index >= Materials.Length) throw new ArgumentOutOfRangeException("kind", "未知材料：" + kind);
            MaterialDef def = Materials[index];
            // Example: if kind has value 3 but Materials[3] holds a different kind, the table
            // order is broken, and this throws instead of returning the wrong names.
            if (def.Kind != kind) throw new ArgumentException("材料表顺序错误：" + kind);
            return def;
        }

        /// <summary>
        /// Checks that a recipe set for a mode is usable. It returns nothing, changes nothing and
        /// throws on the first fault. The specs need not come from Get, so rows built elsewhere can
        /// be checked too. Example: Validate(6, Get(6)) reaches the row R(20, I(Iron, 1)): the
        /// output 20 is above zero, there is one ingredient, and its count 1 is above zero, so that
        /// row passes.
        /// </summary>
        public static void Validate(int mode, RecipeSpec[] specs)
        {
            // Only modes 1 to 6 are checked, because mode 0 has no rows here.
            if (mode <= 0 || mode >= Modes.Length) throw new ArgumentOutOfRangeException("mode", "方案 0 不参与配方覆盖");
            // A set must have exactly one row per item, ItemCount rows in all; a null set fails
            // here too.
            if (specs == null || specs.Length != ItemCount) throw new ArgumentException("游玩模式 " + mode + " 的配方数量不是 " + ItemCount);
            for (int i = 0; i < specs.Length; i++)
            {
                RecipeSpec spec = specs[i];
                // The error message reports the row index i, counting from 0.
                if (spec == null) throw new ArgumentException("游玩模式 " + mode + " 的第 " + i + " 条配方为空");
                if (spec.OutputCount <= 0) throw new ArgumentException("游玩模式 " + mode + " 的第 " + i + " 条产出必须大于 0");
                // A row with null or empty inputs is refused, even if its output count is
                // positive.
                if (spec.Ingredients == null || spec.Ingredients.Length == 0) throw new ArgumentException("游玩模式 " + mode + " 的第 " + i + " 条配方没有材料");
                for (int j = 0; j < spec.Ingredients.Length; j++)
                {
                    Ingredient ingredient = spec.Ingredients[j];
                    if (ingredient.Count <= 0) throw new ArgumentException("游玩模式 " + mode + " 的第 " + i + " 条配方材料数量必须大于 0");
                    // Called only for its checks: it throws for an unknown kind or a misordered
                    // material table, and its result is discarded.
                    Material(ingredient.Kind);
                }
            }
        }

        /// <summary>
        /// Shorthand used by the ModeN tables. The params array becomes the row's Ingredients
        /// directly, so R(10, a, b) makes a row with a two-element array.
        /// </summary>
        private static RecipeSpec R(int outputCount, params Ingredient[] ingredients)
        {
            return new RecipeSpec(outputCount, ingredients);
        }

        /// <summary>
        /// Shorthand for one Ingredient in the tables.
        /// </summary>
        private static Ingredient I(MaterialKind kind, int count)
        {
            return new Ingredient(kind, count);
        }

        /// <summary>
        /// Mode 1 rows use iron, copper, circuits, gears, magnetic coils and glass. Counting from
        /// 0, rows 5 and 6 yield 10 and 6 units, and every other row yields one.
        /// </summary>
        private static RecipeSpec[] Mode1()
        {
            return new[]
            {
                R(1,I(MaterialKind.Iron,8),I(MaterialKind.Copper,6),I(MaterialKind.Circuit,4),I(MaterialKind.Gear,4)),
                R(1,I(MaterialKind.Iron,8),I(MaterialKind.Copper,6),I(MaterialKind.Circuit,6),I(MaterialKind.Gear,8)),
                R(1,I(MaterialKind.Iron,6),I(MaterialKind.Copper,6),I(MaterialKind.Circuit,4),I(MaterialKind.MagneticCoil,2)),
                R(1,I(MaterialKind.Iron,10),I(MaterialKind.Copper,8),I(MaterialKind.Circuit,4),I(MaterialKind.MagneticCoil,4)),
                R(1,I(MaterialKind.Iron,10),I(MaterialKind.Copper,6),I(MaterialKind.Circuit,4),I(MaterialKind.MagneticCoil,4)),
                R(10,I(MaterialKind.Iron,6),I(MaterialKind.Gear,2)),
                R(6,I(MaterialKind.Iron,6),I(MaterialKind.Circuit,4),I(MaterialKind.Gear,2)),
                R(1,I(MaterialKind.Iron,12),I(MaterialKind.Glass,6),I(MaterialKind.Circuit,6),I(MaterialKind.MagneticCoil,4)),
                R(1,I(MaterialKind.Iron,40),I(MaterialKind.Copper,10),I(MaterialKind.Circuit,20)),
                R(1,I(MaterialKind.Iron,40),I(MaterialKind.Copper,10),I(MaterialKind.MagneticCoil,10)),
                R(1,I(MaterialKind.Iron,40),I(MaterialKind.Copper,12),I(MaterialKind.Circuit,10))
            };
        }

        /// <summary>
        /// Mode 2 rows are built mainly on steel and titanium, with processors and super-magnetic
        /// rings. Counting from 0, row 1 also needs electromagnetic turbines, row 6 needs circuits
        /// and row 8 needs particle containers.
        /// </summary>
        private static RecipeSpec[] Mode2()
        {
            return new[]
            {
                R(1,I(MaterialKind.Steel,20),I(MaterialKind.Titanium,10),I(MaterialKind.Processor,5),I(MaterialKind.SuperMagneticRing,5)),
                R(1,I(MaterialKind.Steel,15),I(MaterialKind.Titanium,10),I(MaterialKind.Processor,8),I(MaterialKind.ElectromagneticTurbine,4)),
                R(1,I(MaterialKind.Steel,10),I(MaterialKind.Titanium,5),I(MaterialKind.Processor,4),I(MaterialKind.SuperMagneticRing,3)),
                R(1,I(MaterialKind.Steel,20),I(MaterialKind.Titanium,15),I(MaterialKind.SuperMagneticRing,10),I(MaterialKind.Processor,5)),
                R(1,I(MaterialKind.Steel,15),I(MaterialKind.Titanium,8),I(MaterialKind.Processor,6),I(MaterialKind.SuperMagneticRing,4)),
                R(10,I(MaterialKind.Steel,4),I(MaterialKind.Titanium,4)),
                R(6,I(MaterialKind.Steel,4),I(MaterialKind.Titanium,4),I(MaterialKind.Processor,2),I(MaterialKind.Circuit,2)),
                R(1,I(MaterialKind.Steel,20),I(MaterialKind.Titanium,10),I(MaterialKind.Processor,8),I(MaterialKind.SuperMagneticRing,4)),
                R(1,I(MaterialKind.Steel,40),I(MaterialKind.Titanium,30),I(MaterialKind.Processor,20),I(MaterialKind.ParticleContainer,10)),
                R(1,I(MaterialKind.Steel,30),I(MaterialKind.Titanium,20),I(MaterialKind.Processor,15),I(MaterialKind.SuperMagneticRing,10)),
                R(1,I(MaterialKind.Steel,30),I(MaterialKind.Titanium,20),I(MaterialKind.Processor,10),I(MaterialKind.SuperMagneticRing,8))
            };
        }

        /// <summary>
        /// Mode 3 pairs steel and titanium with raw crystals and ores such as kimberlite, fire ice
        /// and unipolar magnets. Rows 5 and 6 use fractal silicon in place of titanium, and row 6
        /// also takes processors and circuits.
        /// </summary>
        private static RecipeSpec[] Mode3()
        {
            return new[]
            {
                R(1,I(MaterialKind.Steel,15),I(MaterialKind.Titanium,10),I(MaterialKind.Kimberlite,10),I(MaterialKind.UnipolarMagnet,5)),
                R(1,I(MaterialKind.Steel,12),I(MaterialKind.Titanium,8),I(MaterialKind.GratingCrystal,8),I(MaterialKind.StalagmiteCrystal,5)),
                R(1,I(MaterialKind.Steel,8),I(MaterialKind.Titanium,5),I(MaterialKind.GratingCrystal,5),I(MaterialKind.FireIce,3)),
                R(1,I(MaterialKind.Steel,15),I(MaterialKind.Titanium,10),I(MaterialKind.FireIce,10),I(MaterialKind.Kimberlite,5)),
                R(1,I(MaterialKind.Steel,12),I(MaterialKind.Titanium,8),I(MaterialKind.StalagmiteCrystal,8),I(MaterialKind.UnipolarMagnet,5)),
                R(10,I(MaterialKind.Steel,4),I(MaterialKind.FractalSilicon,4)),
                R(6,I(MaterialKind.Steel,4),I(MaterialKind.FractalSilicon,4),I(MaterialKind.Processor,2),I(MaterialKind.Circuit,2)),
                R(1,I(MaterialKind.Steel,15),I(MaterialKind.Titanium,10),I(MaterialKind.GratingCrystal,10),I(MaterialKind.FractalSilicon,5)),
                R(1,I(MaterialKind.Steel,30),I(MaterialKind.Titanium,20),I(MaterialKind.UnipolarMagnet,15),I(MaterialKind.GratingCrystal,10)),
                R(1,I(MaterialKind.Steel,25),I(MaterialKind.Titanium,15),I(MaterialKind.Kimberlite,10),I(MaterialKind.FireIce,8)),
                R(1,I(MaterialKind.Steel,25),I(MaterialKind.Titanium,15),I(MaterialKind.StalagmiteCrystal,10),I(MaterialKind.UnipolarMagnet,8))
            };
        }

        /// <summary>
        /// Mode 4 is built on titanium alloy and frame material, with quantum chips, particle
        /// containers and strange matter. Rows 2 and 7 have only three inputs, and rows 5 and 6 use
        /// titanium in place of frame material.
        /// </summary>
        private static RecipeSpec[] Mode4()
        {
            return new[]
            {
                R(1,I(MaterialKind.TitaniumAlloy,20),I(MaterialKind.FrameMaterial,10),I(MaterialKind.QuantumChip,5),I(MaterialKind.ParticleContainer,5)),
                R(1,I(MaterialKind.TitaniumAlloy,15),I(MaterialKind.FrameMaterial,8),I(MaterialKind.QuantumChip,4),I(MaterialKind.ParticleContainer,3)),
                R(1,I(MaterialKind.TitaniumAlloy,10),I(MaterialKind.FrameMaterial,5),I(MaterialKind.QuantumChip,3)),
                R(1,I(MaterialKind.TitaniumAlloy,20),I(MaterialKind.FrameMaterial,15),I(MaterialKind.StrangeMatter,5),I(MaterialKind.ParticleContainer,8)),
                R(1,I(MaterialKind.TitaniumAlloy,15),I(MaterialKind.FrameMaterial,8),I(MaterialKind.QuantumChip,4),I(MaterialKind.ParticleContainer,5)),
                R(10,I(MaterialKind.TitaniumAlloy,4),I(MaterialKind.Titanium,4)),
                R(6,I(MaterialKind.TitaniumAlloy,4),I(MaterialKind.Titanium,4),I(MaterialKind.Processor,2),I(MaterialKind.Circuit,2)),
                R(1,I(MaterialKind.TitaniumAlloy,15),I(MaterialKind.FrameMaterial,10),I(MaterialKind.QuantumChip,5)),
                R(1,I(MaterialKind.TitaniumAlloy,40),I(MaterialKind.FrameMaterial,30),I(MaterialKind.QuantumChip,20),I(MaterialKind.StrangeMatter,10)),
                R(1,I(MaterialKind.TitaniumAlloy,30),I(MaterialKind.FrameMaterial,20),I(MaterialKind.QuantumChip,15),I(MaterialKind.ParticleContainer,10)),
                R(1,I(MaterialKind.TitaniumAlloy,25),I(MaterialKind.FrameMaterial,15),I(MaterialKind.QuantumChip,10),I(MaterialKind.StrangeMatter,5))
            };
        }

        /// <summary>
        /// Mode 5 mixes two bases. Rows 3, 8, 9 and 10, counting from 0, use titanium alloy and
        /// frame material, and all other rows use steel and titanium.
        /// </summary>
        private static RecipeSpec[] Mode5()
        {
            return new[]
            {
                R(1,I(MaterialKind.Steel,20),I(MaterialKind.Titanium,15),I(MaterialKind.Processor,8),I(MaterialKind.SuperMagneticRing,5)),
                R(1,I(MaterialKind.Steel,15),I(MaterialKind.Titanium,10),I(MaterialKind.Processor,10),I(MaterialKind.QuantumChip,2)),
                R(1,I(MaterialKind.Steel,10),I(MaterialKind.Titanium,5),I(MaterialKind.Processor,4),I(MaterialKind.SuperMagneticRing,3)),
                R(1,I(MaterialKind.TitaniumAlloy,15),I(MaterialKind.FrameMaterial,10),I(MaterialKind.SuperMagneticRing,8),I(MaterialKind.ParticleContainer,5)),
                R(1,I(MaterialKind.Steel,15),I(MaterialKind.Titanium,10),I(MaterialKind.Processor,6),I(MaterialKind.SuperMagneticRing,4)),
                R(10,I(MaterialKind.Steel,4),I(MaterialKind.Titanium,4)),
                R(6,I(MaterialKind.Steel,4),I(MaterialKind.Titanium,4),I(MaterialKind.Processor,2),I(MaterialKind.Circuit,2)),
                R(1,I(MaterialKind.Steel,20),I(MaterialKind.Titanium,15),I(MaterialKind.Processor,10),I(MaterialKind.QuantumChip,3)),
                R(1,I(MaterialKind.TitaniumAlloy,30),I(MaterialKind.FrameMaterial,25),I(MaterialKind.QuantumChip,15),I(MaterialKind.StrangeMatter,8)),
                R(1,I(MaterialKind.TitaniumAlloy,20),I(MaterialKind.FrameMaterial,15),I(MaterialKind.QuantumChip,10),I(MaterialKind.ParticleContainer,8)),
                R(1,I(MaterialKind.TitaniumAlloy,20),I(MaterialKind.FrameMaterial,12),I(MaterialKind.QuantumChip,8),I(MaterialKind.ParticleContainer,5))
            };
        }

        /// <summary>
        /// Mode 6 uses only iron, copper and circuits in small counts. Rows 5 and 6 each take one
        /// iron and yield 20 and 8 units, and rows 7 to 10 need only iron and copper.
        /// </summary>
        private static RecipeSpec[] Mode6()
        {
            return new[]
            {
                R(1,I(MaterialKind.Iron,2),I(MaterialKind.Copper,2),I(MaterialKind.Circuit,2)),
                R(1,I(MaterialKind.Iron,2),I(MaterialKind.Copper,2),I(MaterialKind.Circuit,3)),
                R(1,I(MaterialKind.Iron,2),I(MaterialKind.Copper,2),I(MaterialKind.Circuit,1)),
                R(1,I(MaterialKind.Iron,2),I(MaterialKind.Copper,2),I(MaterialKind.Circuit,1)),
                R(1,I(MaterialKind.Iron,2),I(MaterialKind.Copper,2),I(MaterialKind.Circuit,3)),
                R(20,I(MaterialKind.Iron,1)),
                R(8,I(MaterialKind.Iron,1)),
                R(1,I(MaterialKind.Iron,5),I(MaterialKind.Copper,4)),
                R(1,I(MaterialKind.Iron,6),I(MaterialKind.Copper,5)),
                R(1,I(MaterialKind.Iron,8),I(MaterialKind.Copper,6)),
                R(1,I(MaterialKind.Iron,10),I(MaterialKind.Copper,8))
            };
        }
    }
}
