using System;
using HarmonyLib;

[HarmonyPatch(typeof(ClassGoalWindowUI), "LoadClasses")]
internal static class GoalLoadPatch
{
    private static void Postfix(ClassGoalWindowUI __instance)
    {
        try { ClassGoal.Decorate(__instance); }
        catch (Exception ex) { OagScore.Log.LogError(ex); }
    }
}

[HarmonyPatch(typeof(ClassGoalWindowUI), "OnSelectClassLearnUIButton")]
internal static class GoalSelectPatch
{
    private static void Postfix(ClassGoalWindowUI __instance)
    {
        try { ClassGoal.Decorate(__instance); }
        catch (Exception ex) { OagScore.Log.LogError(ex); }
    }
}

[HarmonyPatch(typeof(ClassGoalWindowUI), "OnNoClassButton")]
internal static class GoalNoClassPatch
{
    private static void Postfix(ClassGoalWindowUI __instance)
    {
        try { ClassGoal.Decorate(__instance); }
        catch (Exception ex) { OagScore.Log.LogError(ex); }
    }
}
