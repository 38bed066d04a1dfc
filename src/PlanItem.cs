/*
 * A plain data record for one planned piece: which prefab, where it stands and how it is turned,
 * plus tags and flags that default to empty strings and protected, with a one-line summary for
 * logs.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.IO.Compression;
using System.Reflection.Emit;
using UnityEngine;

namespace RavenIsle
{
    /// <summary>One placed piece of the island plan.</summary>
    public sealed class PlanItem
    {
        public string Prefab, Id = "", Loot = "", Hoard = "", Part = "";
        public double X, Y, Z;
        public float Yaw, Pitch, Roll;
        public bool AlwaysLit, Protect = true;
        public override string ToString()
        {
            return Prefab + " at " + X.ToString("0.0") + ", " + Z.ToString("0.0") + " (y " + Y.ToString("0.00") + ", yaw " + Yaw.ToString("0") + ")";
        }
    }
}
