// Stand-in for the one member of HarmonyX (BepInEx's Harmony) that ZoomyEyes calls and Lib.Harmony lacks.
// The patching itself is Lib.Harmony's, from NuGet.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // HarmonyX's PatchAll(Type): applies the patches that one class declares
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
