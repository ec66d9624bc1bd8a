// Stand-in addition to the real Lib.Harmony: the CreateAndPatchAll(Assembly, string) form the
// plug-in calls, which that package lacks.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyAssemblyExtensions
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
            {
                var harmony = new Harmony(harmonyInstanceId);
                harmony.PatchAll(assembly);
                return harmony;
            }
        }
    }
}
