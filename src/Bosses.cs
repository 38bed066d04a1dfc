/*
 * Limits a live Barrow Warden to damage from players, tamed creatures and turrets, and stops it
 * treating other wild creatures as enemies, by patching the game's AI and damage methods.
 * FilterHit screens each incoming hit and marks the Warden as inside a kept hit until AfterHit
 * clears it. FilterTick then passes only damage inside that hit, or burn and poison ticks traced
 * back to players. Wardens sit in a shared set filled by Add and Remove.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using BepInEx.Configuration;
using HarmonyLib;

namespace RavenIsle {
  public static class WardenRules {
    /// <summary>
    /// Returns false whenever vanilla is false. With the setting on and a Warden in the pair, a
    /// non-player stays an enemy only if tamed: a wild wolf gives !(true) || false = false, while a
    /// player gives !(false) = true.
    /// </summary>
    public static bool Enemies(bool vanilla, bool setting, bool pairHasWarden, bool otherIsPlayer, bool otherIsTamed)
      => vanilla ? !(setting && pairHasWarden && !otherIsPlayer) || otherIsTamed : false;

    /// <summary>
    /// With the setting off every hit is kept. With it on, the hit needs an attacker that is a
    /// player or tamed, so a hit with no attacker is dropped.
    /// </summary>
    public static bool KeepHit(bool setting, bool hasAttacker, bool attackerIsPlayer, bool attackerIsTamed)
      => !setting || (hasAttacker && (attackerIsPlayer || attackerIsTamed));

    /// <summary>
    /// A tick passes if the setting is off, if it falls inside a hit already kept, or if it is burn
    /// or poison damage with a source recorded from players.
    /// </summary>
    public static bool KeepTick(bool setting, bool insideKeptHit, bool burnOrPoison, bool fromPlayersRecently)
      => !setting || insideKeptHit || (burnOrPoison && fromPlayersRecently);

    static readonly System.Text.RegularExpressions.Regex OldDefault
      = new System.Text.RegularExpressions.Regex(@"# Default value: 20000\r?\n(#[^\n]*\n)*Warden health = 20000\r?$",
          System.Text.RegularExpressions.RegexOptions.Multiline);

    /// <summary>
    /// True only when the value is exactly 20000 and the config text still holds the untouched
    /// default block: the default line, any comment lines, then the entry set to 20000.
    /// </summary>
    public static bool MigrateHealth(string cfgText, float value)
      => value == 20000f && cfgText != null && OldDefault.IsMatch(cfgText);
  }

  public static class WardenFight {
    static readonly HashSet<Character> s_live = new HashSet<Character>();
    static int s_droppedLogs;
    static Character s_inHit;
    static string s_inHitFrom = "";

    internal static void Add(Character c) { if (c != null) s_live.Add(c); }
    internal static void Remove(Character c) { s_live.Remove(c); }
    internal static bool IsLive(Character c) => c != null && s_live.Count > 0 && s_live.Contains(c);

    internal static void ResetSession() { s_droppedLogs = 0; s_inHit = null; }

    static bool On => RavenIslePlugin.WardenOnlyPlayers.Value;

    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    [HarmonyPostfix]
    static void NotEnemies(Character a, Character b, ref bool __result) {
      // Only a positive vanilla result is narrowed, so pairs that are already not enemies stay
      // that way.
      if (!__result || s_live.Count == 0 || !On) return;
      var aLive = IsLive(a);
      var bLive = IsLive(b);
      if (!aLive && !bLive) return;
      var other = aLive ? b : a;
      if (other == null) return;
      __result = WardenRules.Enemies(true, true, true, other.IsPlayer(), other.IsTamed());
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool FilterHit(Character __instance, HitData hit) {
      if (s_live.Count == 0 || hit == null) return true;
      // Players are never filtered. The local player only reports being struck by a live Warden to
      // that Warden's WardenAdds.
      if (__instance.IsPlayer()) {
        if (__instance == Player.m_localPlayer) {
          var source = hit.GetAttacker();
          if (IsLive(source)) source.GetComponent<WardenAdds>()?.PlayerHit();
        }
        return true;
      }
      if (!IsLive(__instance) || !On) return true;
      var a = hit.GetAttacker();
      bool keep = hit.m_hitType == HitData.HitType.Turret
        || WardenRules.KeepHit(true, a != null, a != null && a.IsPlayer(), a != null && a.IsTamed());
      var adds = __instance.GetComponent<WardenAdds>();
      if (keep) {
        s_inHit = __instance;
        // A kept hit with no attacker, which is a turret hit, is credited to the player.
        s_inHitFrom = a == null ? "player" : a.IsPlayer() ? "player" : "tamed";
        // Fire, poison or spirit in the hit records its source, so later burn or poison ticks can
        // be kept.
        if (hit.m_damage.m_fire > 0f || hit.m_damage.m_poison > 0f || hit.m_damage.m_spirit > 0f)
          adds?.DotFrom(s_inHitFrom);
        return true;
      }
      Dropped(adds, a != null ? Utils.GetPrefabName(a.gameObject) : "nothing (no attacker)", hit.m_hitType, hit.GetTotalDamage());
      return false;
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyFinalizer]
    static Exception AfterHit(Exception __exception) {
      // Runs even when RPC_Damage throws, so the marker never outlives the hit. The exception is
      // passed on unchanged.
      s_inHit = null;
      return __exception;
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    static bool FilterTick(Character __instance, HitData hit) {
      if (s_live.Count == 0 || hit == null || !IsLive(__instance)) return true;
      var adds = __instance.GetComponent<WardenAdds>();
      if (!On) { adds?.Took("unfiltered", hit.GetTotalDamage()); return true; }
      bool direct = s_inHit == __instance;
      bool dot = hit.m_hitType == HitData.HitType.Burning || hit.m_hitType == HitData.HitType.Poisoned;
      string source = adds != null ? adds.DotSource() : null;
      if (WardenRules.KeepTick(true, direct, dot, source != null)) {
        adds?.Took(direct ? s_inHitFrom : source, hit.GetTotalDamage());
        return true;
      }
      Dropped(adds, $"nothing ({hit.m_hitType} with no player behind it)", hit.m_hitType, hit.GetTotalDamage());
      return false;
    }

    static void Dropped(WardenAdds adds, string from, HitData.HitType type, float amount) {
      adds?.Dropped(amount);
      // Logs at most ten drops per session, and the tenth says so. WardenAdds still counts every
      // dropped hit.
      if (s_droppedLogs >= 10) return;
      s_droppedLogs++;
      RavenIslePlugin.Log.LogInfo(
        $"Barrow Warden: dropped a hit from {from} ({type}, {amount.ToString("0.#")} damage)" +
        (s_droppedLogs == 10 ? "; no more of these this session" : ""));
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    [HarmonyPostfix]
    static void WardenDied(Character __instance) {
      if (IsLive(__instance)) __instance.GetComponent<WardenAdds>()?.Fell();
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    [HarmonyPostfix]
    static void PlayerDied(Player __instance) {
      if (s_live.Count == 0 || __instance != Player.m_localPlayer) return;
      foreach (var c in s_live)
        if (c != null && Realm.Distance2D(c.transform.position, __instance.transform.position) < 120f)
          c.GetComponent<WardenAdds>()?.PlayerDied();
    }
  }
}
