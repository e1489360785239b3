/*
 * A mutable record for one tracked oath shot, holding its owner, its effect flags and splash
 * settings, and the direct target and hit it records.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace HaldorExpansion.Features.HelOath;

internal sealed class HelOathShot
{
    internal Player Owner;
    internal string Epoch;
    internal string SoulEpoch;
    internal bool Special;
    internal bool Echo;
    internal bool TouchV;
    internal bool Resolved;
    internal float Splash;
    internal float Radius;
    internal Character DirectTarget;
    internal HitData DirectHit;
}
