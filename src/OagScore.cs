/*
 * Scores each character against the class list in OagScore.json and caches one result per
 * character. Get builds a fingerprint from the main class, traits, learned classes and
 * achievements. A new or changed fingerprint resets the cache entry to null, which queues the
 * character, and Get returns null. On the next Update every queued character is scored, then each
 * callback registered with Watch runs once, so a caller can register a redraw and call Get again.
 * Three Harmony postfixes on ClassGoalWindowUI pass the window to ClassGoal.Decorate and log any
 * exception instead of letting it escape.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;

// 外掛本體：為每個老手職業評分，結果供職業目標視窗與冒險者總覽顯示
[BepInPlugin("oag.score", "OagScore", "1.0.0")]
public class OagScore : BaseUnityPlugin
{
    public static ManualLogSource Log;
    static ConfigEntry<bool> On;                  // Unity 已有 enabled，另取名
    static JObject Table;                         // OagScore.json：職業、來源權重、文字
    static readonly Dictionary<Character, JObject> Scores = new Dictionary<Character, JObject>();   // null = 待評
    static readonly Dictionary<Character, string> Seen = new Dictionary<Character, string>();       // 評分時的來源
    /// <summary>
    /// Callbacks waiting for the next Update; each runs once, and only if its owning component
    /// still exists.
    /// </summary>
    static readonly List<(Component owner, Action run)> Watchers = new List<(Component, Action)>();

    void Awake()
    {
        Log = Logger;
        On = Config.Bind("General", "Enabled", true, "在職業目標視窗與冒險者總覽顯示評分");
        // The table is read once, from the plugin assembly's folder; a missing or malformed file
        // throws here, before PatchAll is reached.
        Table = JObject.Parse(File.ReadAllText(Path.Combine(
            Path.GetDirectoryName(typeof(OagScore).Assembly.Location), "OagScore.json")));
        new Harmony("oag.score").PatchAll();
    }

    // 下一幀：評完排隊的角色，再各跑一次等候的回呼（元件還在才跑）
    void Update()
    {
        if (Watchers.Count == 0 && !Scores.ContainsValue(null)) return;    // 閒置的幀不配置記憶體
        foreach (var c in Scores.Where(p => p.Value == null).Select(p => p.Key).ToList())
            Scores[c] = Score(c);
        // Snapshot, then clear, so a callback that calls Watch again is queued for the next frame
        // rather than run in this loop.
        var due = Watchers.ToList();
        Watchers.Clear();
        foreach (var w in due)
            if (w.owner != null) w.run();
    }

    public static bool Active() => On.Value;

    /// <summary>
    /// A null object, or a field value that is not a T, gives default(T), so callers get null, 0 or
    /// false instead of a cast exception.
    /// </summary>
    public static T F<T>(object o, string field) =>
        o != null && Traverse.Create(o).Field(field).GetValue() is T v ? v : default;

    public static string L(string key) => (string)Table["text"][key];

    public static TextMeshProUGUI NewText(Transform parent, string name, TMP_Text style)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var t = go.AddComponent<TextMeshProUGUI>();
        t.font = style.font;
        // The label ignores raycasts, so it doesn't block clicks on the controls beneath it.
        t.raycastTarget = false;
        return t;
    }

    // 評分讀到的一切：主職業、特質、已學職業、成就與星數
    static string Sources(Character c) => F<string>(F<object>(c, "CharacterClass"), "ID") + string.Concat(
        new[] { "Traits", "Classes", "Achievements" }.Select(l => "/" + string.Join(",",
            F<IEnumerable>(c, l).Cast<object>().Select(o => F<string>(o, "ID") + "*" + F<int>(o, "Stars")))));

    /// 角色的評估；尚未評過或來源變了就排入佇列、回傳 null
    public static JObject Get(Character c)
    {
        string now = Sources(c);
        // Short-circuiting keeps Seen from being read for a character it has no entry for; a
        // changed fingerprint drops the old result at once.
        if (!Scores.TryGetValue(c, out var j) || Seen[c] != now) { Scores[c] = j = null; Seen[c] = now; }
        return j;
    }

    public static void Watch(Component owner, Action run) => Watchers.Add((owner, run));

    /// <summary>
    /// The format sections turn 5 into "+5" and -3 into "-3", and give a plain "0" for zero.
    /// </summary>
    static string Signed(int v) => v.ToString("+0;-0;0");

    // 來源：特質、已學職業、成就（權重 × 星數）；只算表上有的
    static JObject Score(Character ch)
    {
        var classes = (JArray)Table["classes"];
        var hits = new List<(string kind, string id, string name, int[] v)>();
        var stars = new JArray();
        // The first name tags each hit and later becomes its row key; only achievements are
        // multiplied by their star count.
        foreach (var (kind, list) in new[] { ("traitId", "Traits"), ("label", "Classes"), ("stars", "Achievements") })
            foreach (var o in F<IEnumerable>(ch, list))
            {
                string id = F<string>(o, "ID");
                var src = Table["sources"][id];
                if (src == null) continue;
                int k = kind == "stars" ? F<int>(o, "Stars") : 1;
                if (kind == "stars") stars.Add(k.ToString());
                hits.Add((kind, id, (string)src["name"],
                    classes.Select(c => ((int?)src[(string)c["id"]] ?? 0) * k).ToArray()));
            }
        if (hits.Count == 0) return new JObject { ["status"] = L("noSources") };

        int n = classes.Count, best = -1;
        int[] Sum(IEnumerable<int[]> vs) => Enumerable.Range(0, n).Select(i => vs.Sum(v => v[i])).ToArray();
        var total = Sum(hits.Select(h => h.v));
        for (int i = 0; i < n; i++)
            if (total[i] > 0 && (best < 0 || total[i] > total[best])) best = i;
        string primary = F<string>(F<object>(ch, "CharacterClass"), "ID");

        var cards = new JObject();
        for (int i = 0; i < n; i++)
        {
            // Only sources that changed this class's score are listed; with none, the badge is
            // null.
            var moved = hits.Where(h => h.v[i] != 0).ToList();
            cards[(string)classes[i]["id"]] = new JObject
            {
                ["badge"] = moved.Count == 0 ? JValue.CreateNull() : Signed(total[i]),
                ["color"] = classes[i]["color"],
                ["panel"] = "<b>" + classes[i]["name"] + "</b>  " + L("total") + " " + Signed(total[i])
                    + string.Concat(moved.Select(h => "\n" + h.name + " " + Signed(h.v[i]))),
                ["via"] = new JArray(moved.Where(h => h.kind == "label")
                    .Select(h => new JObject { ["id"] = h.id, ["text"] = Signed(h.v[i]) }))
            };
        }

        // Trait rows are keyed by ID, learned-class rows by display name.
        var rows = new JArray(hits.Where(h => h.kind != "stars").Select(h =>
            new JObject { [h.kind] = h.kind == "label" ? h.name : h.id, ["values"] = new JArray(h.v) }));
        // All achievements fold into one row that holds their star counts and the sum of their
        // values.
        if (stars.Count > 0)
            rows.Add(new JObject { ["stars"] = stars,
                ["values"] = new JArray(Sum(hits.Where(h => h.kind == "stars").Select(h => h.v))) });
        rows.Add(new JObject { ["label"] = L("total"), ["total"] = true, ["values"] = new JArray(total) });

        return new JObject
        {
            ["status"] = JValue.CreateNull(),
            ["primary"] = primary,
            ["recommended"] = best < 0 ? JValue.CreateNull() : classes[best]["id"],
            ["cards"] = cards,
            ["board"] = new JObject
            {
                ["conclusion"] = best < 0 ? L("noFit")
                    : string.Format(L("conclusion"), classes[best]["name"], Signed(total[best])),
                ["columns"] = new JArray(classes.Select(c =>
                    new JObject { ["name"] = c["name"], ["primary"] = (string)c["id"] == primary })),
                ["rows"] = rows,
                ["hint"] = L("hint")
            }
        };
    }
}

[HarmonyPatch(typeof(ClassGoalWindowUI), "LoadClasses")]
internal static class GoalLoadPatch
{
    /// <summary>
    /// Runs after LoadClasses; the catch keeps a decoration error from reaching the game's method.
    /// </summary>
    private static void Postfix(ClassGoalWindowUI __instance)
    {
        try { ClassGoal.Decorate(__instance); }
        catch (Exception ex) { OagScore.Log.LogError(ex); }
    }
}

[HarmonyPatch(typeof(ClassGoalWindowUI), "OnSelectClassLearnUIButton")]
internal static class GoalSelectPatch
{
    /// <summary>
    /// Decorates again after OnSelectClassLearnUIButton, with the same logging.
    /// </summary>
    private static void Postfix(ClassGoalWindowUI __instance)
    {
        try { ClassGoal.Decorate(__instance); }
        catch (Exception ex) { OagScore.Log.LogError(ex); }
    }
}

[HarmonyPatch(typeof(ClassGoalWindowUI), "OnNoClassButton")]
internal static class GoalNoClassPatch
{
    /// <summary>
    /// Decorates again after OnNoClassButton, with the same logging.
    /// </summary>
    private static void Postfix(ClassGoalWindowUI __instance)
    {
        try { ClassGoal.Decorate(__instance); }
        catch (Exception ex) { OagScore.Log.LogError(ex); }
    }
}
