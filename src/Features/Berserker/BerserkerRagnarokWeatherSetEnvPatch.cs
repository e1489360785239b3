/*
 * Harmony prefix on EnvMan.SetEnv that passes the incoming environment through the storm darkening
 * before the game applies it.
 */
using HarmonyLib;

namespace HaldorExpansion.Features.Berserker
{
    [HarmonyPatch(typeof(EnvMan), "SetEnv", typeof(EnvSetup), typeof(float), typeof(float), typeof(float), typeof(float), typeof(float))]
    internal static class BerserkerRagnarokWeatherSetEnvPatch
    {
        private static void Prefix(ref EnvSetup env)
        {
            BerserkerRagnarokWeather.Apply(ref env);
        }
    }
}
