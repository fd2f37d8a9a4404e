/*
 * After AudioMan.Awake runs, passes the new AudioMan instance to
 * AudioRoutingService.OnAudioManAwake.
 */
using HarmonyLib;

namespace BraleNo
{
    [HarmonyPatch(typeof(AudioMan), "Awake")]
    internal static class BRSAudioManAwakePatch
    {
        private static void Postfix(AudioMan __instance)
        {
            Brivovel.Shared.AudioRoutingService.OnAudioManAwake(__instance);
        }
    }
}
