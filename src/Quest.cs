/*
 * one quest's data: its id and text, delegates for the live objective and completion check, a coin
 * reward and an optional extra player action.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RavenIsle
{
    public class Quest
    {
        public string Id;
        public string Title;
        public Func<string> Objective;
        public Func<bool> Complete;
        public string Talk;
        public string Done;
        public int Coins;
        public Action<Player> Extra;
        public string Pin;
    }
}
