// Stand-in for HarmonyX, BepInEx's fork of Harmony: its PatchAll(Type) over the real Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
