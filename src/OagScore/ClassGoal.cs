/*
 * Adds evaluation results to the class goal window. After the window's InitWindow runs, each
 * visible veteran class card gets a colored badge strip at its bottom. Novice cards get the source
 * text that counts toward the class being shown. A panel above the preview shows that class's
 * evaluation text. Decorate reads the evaluation for the window's character; while there is none,
 * it shows a pending panel and hands OagScore.Watch a callback that re-runs Decorate. The static
 * preselectOnNextResult flag, armed by Open, lets a result select the recommended class once, and
 * only if nothing is selected yet.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// 職業目標視窗：每張職業卡加上評估名牌，預覽區上方顯示選取職業的評估說明；
// 首次取得評估結果時預選推薦的職業
[HarmonyPatch(typeof(ClassGoalWindowUI), "InitWindow")]
static class GoalInitPatch
{
    /// <summary>
    /// Runs after the game's InitWindow. Any exception from decorating is logged and swallowed, so
    /// it does not escape window setup.
    /// </summary>
    static void Postfix(ClassGoalWindowUI __instance)
    {
        try { ClassGoal.Open(__instance); }
        catch (System.Exception e) { OagScore.Log.LogError(e); }
    }
}

static class ClassGoal
{
    /// <summary>
    /// Set by Open and cleared by Preselect, so the recommendation is applied at most once per
    /// Open, whether the result is ready at once or comes through a later re-run of Decorate.
    /// </summary>
    static bool preselectOnNextResult;

    /// <summary>
    /// Creates or updates the badge strip on one card. A null text hides an existing strip and
    /// never creates one. The strip is found by name under the badge's parent, so repeated Decorate
    /// calls reuse one object instead of stacking copies.
    /// </summary>
    static void Strip(Component card, string text)
    {
        var badge = OagScore.F<TextMeshProUGUI>(card, "ClassLabelText").transform.parent;
        var parent = badge.parent;
        var strip = parent.Find("OagStrip");
        if (strip == null)
        {
            if (text == null) return;
            // 複製類別徽記當名牌，貼在卡片底部
            var go = Object.Instantiate(badge.gameObject, badge.parent);
            // This name is the lookup key used above; if the two differed, every call would clone
            // another strip.
            go.name = "OagStrip";
            strip = go.transform;
            var rt = (RectTransform)strip;
            var b = (RectTransform)badge;
            // Horizontal anchors and pivot come from the class badge, but the vertical anchor and
            // pivot are 0, which pins the copy 2.5 units above the card's bottom edge.
            rt.anchorMin = new Vector2(b.anchorMin.x, 0f);
            rt.anchorMax = new Vector2(b.anchorMax.x, 0f);
            rt.pivot = new Vector2(b.pivot.x, 0f);
            rt.sizeDelta = b.sizeDelta;
            rt.anchoredPosition = new Vector2(b.anchoredPosition.x, 2.5f);
            // The copy takes no raycasts, so it does not intercept pointer clicks meant for the
            // card.
            foreach (var g in go.GetComponentsInChildren<Graphic>())
                g.raycastTarget = false;
        }
        strip.gameObject.SetActive(text != null);
        if (text == null) return;
        var label = strip.GetComponentInChildren<TextMeshProUGUI>();
        label.richText = true;
        label.enableWordWrapping = false;
        label.text = text;
        // Auto-sizing is set up only once: a font size of 20 gives a 20 maximum and a 12 minimum.
        // On later calls it is already on, so the shrunken fontSize is not read again as the
        // maximum.
        if (!label.enableAutoSizing)
        {
            label.fontSizeMax = label.fontSize;
            label.fontSizeMin = label.fontSize * 0.6f;
            label.enableAutoSizing = true;     // 放不下就縮，最小 60%
        }
    }
    /// <summary>
    /// Arms the one-time preselection and draws at once.
    /// </summary>
    public static void Open(ClassGoalWindowUI win)
    {
        preselectOnNextResult = true;
        Decorate(win);
    }

    /// <summary>
    /// Clears the flag first, so a non-string recommendation or an existing selection still uses up
    /// the one-time preselect. Only an active, Interactable veteran card whose class ID equals the
    /// recommended string is chosen, and the first match wins.
    /// </summary>
    static void Preselect(ClassGoalWindowUI win, JToken recommended)
    {
        preselectOnNextResult = false;
        if (recommended.Type != JTokenType.String
            || OagScore.F<ClassGoalUI>(win, "CurrentSelectedGoalUI") != null) return;
        foreach (Component card in OagScore.F<IEnumerable>(win, "VeteranClasses"))
        {
            if (!card.gameObject.activeSelf || !OagScore.F<bool>(card, "Interactable")) continue;
            if (OagScore.F<string>(OagScore.F<object>(card, "CharacterClass"), "ID")
                != (string)recommended) continue;
            // Selection goes through the window's own OnSelectClassLearnUIButton via Traverse, so
            // the window runs its own selection logic, and Decorate then reads the new
            // CurrentSelectedGoalUI.
            Traverse.Create(win).Method("OnSelectClassLearnUIButton", card).GetValue();
            return;
        }
    }

    public static void Decorate(ClassGoalWindowUI win)
    {
        if (!OagScore.Active()) return;
        var evaluation = OagScore.Get(OagScore.F<Character>(win, "Character"));
        // No result yet: show the pending text and give Watch a callback that runs this whole
        // method again.
        if (evaluation == null)
        {
            Panel(win, OagScore.L("pending"));
            OagScore.Watch(win, () => Decorate(win));
            return;
        }
        // Preselect runs before the selection is read, so the panel and novice strips describe a
        // freshly preselected class.
        if (preselectOnNextResult && evaluation["recommended"] != null) Preselect(win, evaluation["recommended"]);

        var cards = evaluation["cards"] as JObject;
        // 選取卡片的評估（未選取時看主職業）
        var sel = OagScore.F<ClassGoalUI>(win, "CurrentSelectedGoalUI");
        var cc = sel == null ? null : OagScore.F<object>(sel, "CharacterClass");
        // With no selected card, the evaluation's primary class is shown. A missing id or cards
        // object leaves shown null.
        string shownId = cc == null ? (string)evaluation["primary"] : OagScore.F<string>(cc, "ID");
        var shown = shownId == null || cards == null ? null : cards[shownId];
        var via = new Dictionary<string, string>();         // 來源 id → 來源列文字
        if (shown != null)
            foreach (JToken v in shown["via"])
            {
                string vid = (string)v["id"];               // 同來源多項以空白串接
                via[vid] = via.ContainsKey(vid) ? via[vid] + " " + (string)v["text"] : (string)v["text"];
            }
        // A veteran card gets a strip only when its card entry has a string badge, wrapped in a
        // color tag from the entry's color. Any other case passes null, which hides a strip left
        // from an earlier call.
        foreach (Component card in OagScore.F<IEnumerable>(win, "VeteranClasses"))
        {
            if (!card.gameObject.activeSelf) continue;
            string cid = OagScore.F<string>(OagScore.F<object>(card, "CharacterClass"), "ID");
            var jcard = cards == null ? null : cards[cid];
            string strip = null;
            if (jcard != null && jcard["badge"].Type == JTokenType.String)
                strip = "<color=" + (string)jcard["color"] + ">" + (string)jcard["badge"] + "</color>";
            Strip(card, strip);
        }
        // Novice cards show the via text for their own id in light blue, so these strips follow
        // the shown class; ids with no via entry get null and are hidden.
        foreach (Component card in OagScore.F<IEnumerable>(win, "NoviceClasses"))
        {
            if (!card.gameObject.activeSelf) continue;
            string cid = OagScore.F<string>(OagScore.F<object>(card, "CharacterClass"), "ID");
            Strip(card, via.ContainsKey(cid)
                ? "<color=#8fd3ff>" + via[cid] + "</color>" : null);
        }
        // A string status wins. Otherwise the shown class's panel text is used, and if the shown
        // class has no card entry, the localized outsideEvaluation text.
        Panel(win, evaluation["status"].Type == JTokenType.String ? (string)evaluation["status"]
            : shown != null ? (string)shown["panel"] : OagScore.L("outsideEvaluation"));
    }

    /// <summary>
    /// Builds or reuses a single OagPanel and sizes its height to the text. It is placed under the
    /// first RectTransform among the ancestors of PreviewLocation, starting at its parent; with
    /// none, nothing is drawn. Text style comes from the first veteran card's label, so
    /// VeteranClasses must have at least one entry.
    /// </summary>
    static void Panel(ClassGoalWindowUI win, string text)
    {
        var host = OagScore.F<GameObject>(win, "PreviewLocation");
        var label = OagScore.F<TextMeshProUGUI>(OagScore.F<IList>(win, "VeteranClasses")[0], "ClassLabelText");
        Transform parent = host.transform.parent;
        while (parent != null && !(parent is RectTransform)) parent = parent.parent;
        if (parent == null) return;
        var panel = parent.Find("OagPanel");
        TextMeshProUGUI t;
        if (panel == null)
        {
            var go = new GameObject("OagPanel", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            panel = go.transform;
            var rt = (RectTransform)panel;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);          // 置於上緣、寬度左右各內縮
            // With full-width anchors, a sizeDelta.x of -10 makes the panel 10 units narrower than
            // its parent. The 60 height is replaced at the end of every call.
            rt.anchoredPosition = new Vector2(0f, -5f);
            rt.sizeDelta = new Vector2(-10f, 60f);
            var bg = go.AddComponent<Image>();
            bg.color = new Color(0.04f, 0.07f, 0.14f, 0.62f);
            bg.raycastTarget = false;
            t = OagScore.NewText(panel, "Text", label);
            var trt = t.rectTransform;
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(6f, 4f);
            trt.offsetMax = new Vector2(-6f, -4f);
            t.alignment = TextAlignmentOptions.TopLeft;
            t.color = new Color(0.96f, 0.93f, 0.85f);
            t.fontSize = label.fontSize;
            t.enableWordWrapping = true;
            t.lineSpacing = 4f;
        }
        else t = panel.Find("Text").GetComponent<TextMeshProUGUI>();
        t.text = text;
        // Wrap width is the parent width minus the 10-unit panel inset and the 6-unit text offsets
        // on each side. A 400-wide parent therefore wraps at 378, and the height adds 8 for the
        // 4-unit top and bottom offsets.
        float w = ((RectTransform)parent).rect.width - 10f - 12f;
        ((RectTransform)panel).sizeDelta = new Vector2(-10f, t.GetPreferredValues(text, w, 0f).y + 8f);
    }
}
