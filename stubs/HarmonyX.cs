// Stand-in for HarmonyX's Harmony.CreateAndPatchAll(Type), which Lib.Harmony lacks.
// Lib.Harmony does the patching; this member only finds the patch methods of a class.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony)
        {
            // Patches each method of the type that carries [HarmonyPatch(typeof(X), "Name")] onto X.Name,
            // as a prefix or a postfix as its [HarmonyPrefix]/[HarmonyPostfix] says
            public static Harmony CreateAndPatchAll(Type type)
            {
                Harmony harmony = new Harmony(type.FullName);
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    HarmonyPatch patch = method.GetCustomAttribute<HarmonyPatch>();
                    if (patch == null) continue;

                    // Only method-level patches with a prefix or postfix attribute are applied,
                    // unlike HarmonyX, which also handles class-level [HarmonyPatch].
                    MethodInfo original = AccessTools.Method(patch.info.declaringType, patch.info.methodName);
                    if (method.IsDefined(typeof(HarmonyPrefix)))
                        harmony.Patch(original, prefix: new HarmonyMethod(method));
                    else if (method.IsDefined(typeof(HarmonyPostfix)))
                        harmony.Patch(original, postfix: new HarmonyMethod(method));
                }
                return harmony;
            }
        }
    }
}
