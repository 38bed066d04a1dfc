// Stand-in for Jotunn's configs (not Jotunn's code): written from RavenIsle's calls.
using System.Collections.Generic;

namespace Jotunn.Configs
{
    public partial class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public partial class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; } = 1;
        public bool Recover { get; set; }
    }

    public partial class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public partial class DropConfig
    {
        public string Item { get; set; }
        public int MinAmount { get; set; } = 1;
        public int MaxAmount { get; set; } = 1;
        public float Chance { get; set; } = 100f;
        public bool OnePerPlayer { get; set; }
        public bool LevelMultiplier { get; set; } = true;
    }

    public partial class CreatureConfig
    {
        public string Name { get; set; }
        public Character.Faction? Faction { get; set; }
        public DropConfig[] DropConfigs { get; set; } = new DropConfig[0];

        public void AddDropConfig(DropConfig dropConfig)
        {
            var list = new List<DropConfig>(DropConfigs) { dropConfig };
            DropConfigs = list.ToArray();
        }
    }

    public static partial class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public static partial class PieceCategories
    {
        public const string Misc = "Misc";
        public const string Furniture = "Furniture";
    }

    public static partial class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Stonecutter = "piece_stonecutter";
    }

    // What a config manager shows for a setting; IsAdminOnly: only the server's admin may change it.
    public partial class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly { get; set; }
    }
}
