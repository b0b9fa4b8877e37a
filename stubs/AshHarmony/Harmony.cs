// Stand-in for the loader's copy of Harmony: the same names as Lib.Harmony's, handing every
// call on to it, so patches made through either land in one place.
extern alias Lib;
using System.Reflection;

namespace HarmonyLib;

public class Harmony
{
    readonly Lib::HarmonyLib.Harmony _real;

    public Harmony(string id) { _real = new Lib::HarmonyLib.Harmony(id); }

    public string Id => _real.Id;

    public MethodInfo Patch(MethodBase original, HarmonyMethod prefix = null, HarmonyMethod postfix = null,
        HarmonyMethod transpiler = null, HarmonyMethod finalizer = null) =>
        _real.Patch(original, prefix?.Real, postfix?.Real, transpiler?.Real, finalizer?.Real);
}

public class HarmonyMethod
{
    internal readonly Lib::HarmonyLib.HarmonyMethod Real;

    public HarmonyMethod(MethodInfo method) { Real = new Lib::HarmonyLib.HarmonyMethod(method); }
}
