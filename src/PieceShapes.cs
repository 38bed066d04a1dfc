/*
 * Holds a fixed table of bounding boxes for building pieces, keyed by prefab name, with a visible
 * box and the solid parts for each. The static constructor fills the table through Add, which also
 * folds the solid parts into one enclosing Solid box. After that the table is only read: Get looks
 * up one name and Names lists them all. Lookups must match a registered name exactly, including
 * case, so "Piece_grausten_wall_4x2" and "piece_workbench" keep their differing capitals.
 */
using System;
using System.Collections.Generic;

namespace RavenIsle
{
    // Bounding boxes for building pieces: a visible box and the solid parts.
    //
    // Every shape is y-up, with x across and z depth along the piece's
    // forward.
    public static class PieceShapes
    {
        /// <summary>
        /// Written only by Add during static construction; a later Add with the same name would
        /// replace the earlier entry.
        /// </summary>
        static readonly Dictionary<string, Shape> s_shapes = new Dictionary<string, Shape>();

        // Solid is the union of the solid parts; with none given, the visible
        // box stands in for them.
        static void Add(string name, Box visible, params Box[] solids)
        {
            // Box is a struct, so this copies solids[0] and the widening below leaves the caller's
            // array untouched.
            Box solid = solids.Length > 0 ? solids[0] : visible;
            // The loop visits solids[0] again, which changes nothing because a box's union with
            // itself is unchanged; with no parts it does not run and Solid stays equal to Visible.
            foreach (Box part in solids)
            {
                // Each axis takes the smaller minimum and the larger maximum. For darkwood_gate
                // this gives Solid = (-1.021, -0.005, -0.225) to (1.000, 4.015, 0.225).
                solid.MinX = Math.Min(solid.MinX, part.MinX);
                solid.MinY = Math.Min(solid.MinY, part.MinY);
                solid.MinZ = Math.Min(solid.MinZ, part.MinZ);
                solid.MaxX = Math.Max(solid.MaxX, part.MaxX);
                solid.MaxY = Math.Max(solid.MaxY, part.MaxY);
                solid.MaxZ = Math.Max(solid.MaxZ, part.MaxZ);
            }
            // With no parts given, Solids becomes a one-element array holding the visible box, so
            // callers can always iterate Solids. The params array itself is stored, not a copy.
            s_shapes[name] = new Shape { Name = name, Visible = visible, Solid = solid, Solids = solids.Length > 0 ? solids : new[] { visible } };
        }

        /// <summary>
        /// Runs once, before the first use of Get or Names, so the table is complete before any
        /// lookup.
        /// </summary>
        static PieceShapes()
        {
            Add("flametal_gate",
                new Box(-0.553f, 0.014f, -0.298f, 1.058f, 5.465f, 0.298f),
                new Box(0.927f, 0.000f, -0.225f, 1.000f, 4.000f, 0.225f),
                new Box(-0.540f, 0.014f, -0.125f, 0.951f, 5.464f, 0.125f));
            Add("darkwood_gate",
                new Box(-1.021f, -0.005f, -0.296f, 1.003f, 4.009f, 0.291f),
                new Box(0.700f, 0.000f, -0.225f, 1.000f, 4.000f, 0.225f),
                new Box(-1.007f, 3.775f, -0.200f, 0.993f, 4.015f, 0.200f),
                new Box(0.074f, 3.230f, -0.162f, 0.966f, 4.012f, 0.162f),
                new Box(-0.458f, 2.681f, -0.162f, 0.966f, 3.991f, 0.162f),
                new Box(-0.778f, 3.488f, -0.162f, -0.068f, 4.006f, 0.162f),
                new Box(-1.021f, -0.005f, -0.084f, 0.666f, 3.781f, 0.084f));
            // The parts extend to z ±0.100, beyond the visible ±0.058/0.055, so Solid here reaches
            // past Visible in depth.
            Add("iron_grate",
                new Box(-1.008f, -0.998f, -0.058f, 1.001f, 1.998f, 0.055f),
                new Box(-0.936f, -0.878f, -0.100f, 0.947f, 1.902f, 0.100f),
                new Box(-1.008f, -0.920f, -0.038f, -0.933f, 1.920f, 0.038f),
                new Box(0.923f, -0.920f, -0.038f, 0.998f, 1.920f, 0.038f),
                new Box(-1.001f, 1.923f, -0.038f, 1.001f, 1.998f, 0.038f),
                new Box(-1.000f, -0.998f, -0.038f, 1.000f, -0.922f, 0.038f));
            Add("wood_gate",
                new Box(-0.993f, -1.026f, -0.250f, 1.000f, 2.000f, 0.250f),
                new Box(-0.981f, -1.000f, -0.100f, 0.700f, 2.000f, 0.100f),
                new Box(0.700f, -1.000f, -0.250f, 1.000f, 2.000f, 0.250f));
            Add("Piece_grausten_wall_4x2", new Box(-2.045f, -0.020f, -0.191f, 2.050f, 2.038f, 0.200f), new Box(-2.000f, 0f, -0.2f, 2.000f, 2.000f, 0.200f));
            Add("Piece_grausten_wall_2x2", new Box(-1.024f, -0.020f, -0.191f, 1.026f, 2.041f, 0.200f), new Box(-1.000f, 0f, -0.2f, 1.000f, 2.000f, 0.200f));
            Add("Piece_grausten_wall_1x2", new Box(-0.515f, -0.007f, -0.192f, 0.516f, 2.042f, 0.200f), new Box(-0.500f, 0f, -0.2f, 0.500f, 2.000f, 0.200f));
            // The two stacked halves join at y = 0, giving Solid = (-2, -1, -0.5) to (2, 1, 0.5).
            Add("stone_wall_4x2",
                new Box(-2.157f, -1.111f, -0.687f, 2.064f, 1.107f, 0.656f),
                new Box(-2.000f, -1.000f, -0.500f, 2.000f, 0.000f, 0.500f),
                new Box(-2.000f, 0.000f, -0.500f, 2.000f, 1.000f, 0.500f));
            Add("stone_wall_2x1",
                new Box(-1.092f, -0.576f, -0.595f, 1.090f, 0.604f, 0.608f),
                new Box(-1.000f, -0.500f, -0.500f, 1.000f, 0.500f, 0.500f));
            Add("woodwall",
                new Box(-1.000f, -1.010f, -0.277f, 1.000f, 1.010f, 0.150f),
                new Box(-1.000f, -1.000f, -0.150f, 1.000f, 1.000f, 0.150f));
            Add("piece_dvergr_sharpstakes",
                new Box(-1.203f, -0.812f, -1.859f, 1.537f, 1.675f, 1.949f),
                new Box(-0.280f, 0.026f, -0.209f, 1.548f, 1.390f, 0.146f),
                new Box(-0.451f, 0.034f, 0.590f, 1.166f, 1.674f, 0.925f),
                new Box(-0.449f, 0.016f, -1.055f, 1.138f, 1.712f, -0.539f),
                new Box(-0.217f, 0.064f, -1.974f, 1.262f, 1.457f, -1.309f),
                new Box(-0.342f, 0.021f, 1.418f, 1.478f, 1.472f, 1.964f),
                new Box(-0.847f, 0.025f, -1.721f, 0.347f, 0.275f, 1.721f));
            Add("piece_sharpstakes",
                new Box(-1.201f, -0.386f, -1.730f, 1.198f, 1.175f, 0.938f),
                new Box(-0.900f, 0.055f, -0.960f, 0.900f, 0.861f, 0.220f),
                new Box(-0.900f, 0.025f, -0.323f, 0.900f, 0.325f, 0.547f));
            Add("Ashlands_Altar", new Box(-1.093f, -0.014f, -1.075f, 1.075f, 2.559f, 1.075f), new Box(-1.075f, -0.012f, -1.075f, 1.075f, 2.538f, 1.075f));
            // The first part equals the visible box and the second lies inside it, so Solid equals
            // Visible for this piece.
            Add("portal_wood", new Box(-2.132f, -0.007f, -0.442f, 2.102f, 3.287f, 0.737f), new Box(-2.132f, -0.007f, -0.442f, 2.102f, 3.287f, 0.737f), new Box(-1.47f, 0f, -0.395f, 1.47f, 0.100f, 0.395f));
            Add("portal_stone", new Box(-4.152f, -0.420f, -1.838f, 4.470f, 6.569f, 2.418f), new Box(-4.152f, -0.341f, -1.838f, 4.470f, 6.579f, 2.418f), new Box(-3.500f, -0.342f, -0.450f, 3.500f, -0.242f, 0.550f));
            // The single part equals the visible box, so Solid, Visible and Solids[0] all hold the
            // same extents.
            Add("bonfire", new Box(-2.242f, -0.496f, -2.393f, 2.072f, 0.531f, 1.972f), new Box(-2.242f, -0.496f, -2.393f, 2.072f, 0.531f, 1.972f));
            Add("fire_pit", new Box(-0.778f, -0.091f, -0.762f, 0.827f, 0.186f, 0.752f), new Box(-0.7f, 0f, -0.7f, 0.7f, 0.2f, 0.7f));
            Add("fire_pit_iron", new Box(-0.751f, -0.000f, -0.751f, 0.751f, 1.083f, 0.751f), new Box(-0.633f, 0f, -0.633f, 0.633f, 0.587f, 0.633f));
            Add("piece_workbench", new Box(-1.500f, -0.023f, -0.651f, 1.558f, 1.829f, 0.680f), new Box(-1.505f, 0.025f, -0.550f, 1.505f, 1.055f, 0.550f));
            Add("forge", new Box(-0.938f, -0.000f, -0.513f, 0.929f, 1.249f, 0.652f), new Box(-0.900f, 0.035f, -0.500f, 0.900f, 0.945f, 0.500f));
            Add("blackforge", new Box(-1.893f, 0.006f, -0.864f, 1.893f, 1.167f, 1.059f), new Box(-1.749f, 0.035f, -0.500f, 1.852f, 0.945f, 0.500f));
            Add("piece_cookingstation",
                new Box(-0.844f, -0.180f, -0.381f, 0.889f, 1.102f, 0.394f),
                new Box(-0.844f, -0.180f, -0.381f, 0.889f, 1.102f, 0.394f),
                new Box(-0.750f, 0.217f, -0.221f, 0.750f, 0.955f, 0.221f));
            // Both boxes lie entirely below y = 0, with the visible top at -0.035.
            Add("piece_brazierfloor01", new Box(-0.495f, -1.058f, -0.486f, 0.505f, -0.035f, 0.506f), new Box(-0.370f, -0.950f, -0.365f, 0.380f, -0.050f, 0.385f));
            Add("MountainKit_brazier_blue", new Box(-0.495f, -1.058f, -0.486f, 0.505f, 0.008f, 0.506f), new Box(-0.370f, -0.975f, -0.365f, 0.380f, -0.275f, 0.385f));
            Add("TreasureChest_meadows_buried", new Box(-0.822f, 0f, -0.369f, 0.822f, 0.787f, 0.386f), new Box(-0.822f, 0f, -0.369f, 0.822f, 0.739f, 0.386f));
            Add("TreasureChest_meadows", new Box(-0.822f, 0f, -0.369f, 0.822f, 0.787f, 0.386f), new Box(-0.822f, 0f, -0.369f, 0.822f, 0.739f, 0.386f));
            Add("TreasureChest_dvergrtown", new Box(-0.837f, -0.003f, -0.468f, 0.837f, 0.873f, 0.455f), new Box(-0.837f, 0.005f, -0.468f, 0.837f, 0.763f, 0.437f));
            Add("TreasureChest_dvergr_loose_stone", new Box(-1.004f, -0.5f, -1f, 1.004f, 0.5f, 1.008f), new Box(-1f, -0.25f, -1f, 1f, 0.25f, 1f));
            Add("TreasureChest_ashland_stone", new Box(-1.009f, 0.000f, -0.443f, 1.009f, 0.646f, 0.425f), new Box(-1.009f, 0.000f, -0.439f, 1.009f, 0.543f, 0.425f));
            Add("TreasureChest_morkhalla", new Box(-1.307f, 0.030f, -0.784f, 1.307f, 1.088f, 0.799f), new Box(-1.114f, 0.025f, -0.595f, 1.086f, 1.075f, 0.605f));
            Add("TreasureChest_mountains", new Box(-0.822f, 0f, -0.369f, 0.822f, 0.787f, 0.386f), new Box(-0.822f, 0f, -0.369f, 0.822f, 0.739f, 0.386f));
            Add("TreasureChest_charredfortress", new Box(-1.355f, -0.044f, -0.879f, 1.355f, 1.709f, 0.879f), new Box(-1.355f, -0.044f, -0.879f, 1.355f, 1.488f, 0.879f));
            // Like stone_wall_4x2, two halves meeting at y = 0 give Solid = (-0.5, -1, -0.5) to
            // (0.5, 1, 0.5).
            Add("stone_pillar",
                new Box(-0.562f, -1.000f, -0.566f, 0.580f, 1.000f, 0.565f),
                new Box(-0.500f, -1.000f, -0.500f, 0.500f, 0.000f, 0.500f),
                new Box(-0.500f, 0.000f, -0.500f, 0.500f, 1.000f, 0.500f));
        }

        // The shape registered under a prefab name, or null for a null or
        // unknown name.
        public static Shape Get(string name)
        {
            Shape shape;
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            return name != null && s_shapes.TryGetValue(name, out shape) ? shape : null;
        }

        /// <summary>
        /// Exposes the dictionary's own key collection, whose enumeration order is not guaranteed
        /// to follow the order of the Add calls.
        /// </summary>
        public static IEnumerable<string> Names { get { return s_shapes.Keys; } }

        // An axis-aligned box given by its min and max corners.
        public struct Box
        {
            /// <summary>
            /// Corners are in the piece's local space, in metres as the other distances in this
            /// program are.
            /// </summary>
            public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
            public Box(float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
            {
                MinX = minX; MinY = minY; MinZ = minZ;
                MaxX = maxX; MaxY = maxY; MaxZ = maxZ;
            }
            /// <summary>
            /// Extents along x, y and z, each the maximum minus the minimum; for stone_wall_2x1's
            /// solid part Width is 1.000 - (-1.000) = 2.
            /// </summary>
            public float Width { get { return MaxX - MinX; } }
            public float Height { get { return MaxY - MinY; } }
            public float Depth { get { return MaxZ - MinZ; } }
        }

        /// <summary>
        /// A reference type, so every Get for the same name returns the same instance, and a change
        /// a caller makes to its fields or to the Solids array is seen by every later caller.
        /// </summary>
        public sealed class Shape
        {
            /// <summary>
            /// Always the key it was registered under.
            /// </summary>
            public string Name;
            // The visible extent.
            public Box Visible;
            // The union of the solid parts.
            public Box Solid;
            // The solid parts.
            public Box[] Solids;
        }
    }
}
