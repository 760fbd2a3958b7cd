/*
 * Shows a scrollable evaluation board in place of the adventurer overview's achievements area
 * after each UpdateUI. Apply builds, once per window, an OagBoard laid over the achievements area
 * and an OagToggle button level with the section title. It then hides the board or redraws it from
 * the evaluation's board JSON. ShowBoard switches between the board and the original area and
 * takes over the localized title while the board is up. PreferAchievements remembers, per overview
 * instance, that the user chose achievements. Draw lays out a conclusion paragraph, a table with
 * one column per class and one row per source, and a closing hint.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// 詳細面板：已評分角色打開能力面板 → 警句 + 欄位=職業、列=來源的星星表
[HarmonyPatch(typeof(AdventurerOverviewCO), "UpdateUI")]
static class DetailPatch
{
    /// <summary>
    /// Exceptions from building or drawing the board are logged and not rethrown out of UpdateUI.
    /// </summary>
    static void Postfix(AdventurerOverviewCO __instance)
    {
        try { DetailBoard.Apply(__instance); }
        catch (System.Exception e) { OagScore.Log.LogError(e); }
    }
}

static class DetailBoard
{
    /// <summary>
    /// Dark brown used for all table text and, at half alpha, for the divider lines.
    /// </summary>
    static readonly Color Ink = new Color(0.30f, 0.22f, 0.14f, 1f);
    // 使用者在此面板按過切換、要看原成就的（以面板實例記）
    static readonly HashSet<int> PreferAchievements = new HashSet<int>();

    /// 成就區標題：捲動區外、位置最高、帶本地化元件的文字（跳過切換鈕文字）
    static TMP_Text Title(Transform panel, Transform scroll)
    {
        // Inactive children are searched too, so a hidden title is still found. World y is
        // compared, so the result does not depend on hierarchy depth. On equal heights the first
        // found is kept, and null means no candidate qualified.
        TMP_Text best = null;
        foreach (var t in panel.GetComponentsInChildren<TMP_Text>(true))
        {
            if (t.transform.IsChildOf(scroll)) continue;
            if (t.GetComponentInParent<OagRef>() != null) continue;   // 切換鈕文字
            if (t.GetComponent("LocalizeStringEvent") == null) continue;
            if (best == null || t.transform.position.y > best.transform.position.y)
                best = t;
        }
        return best;
    }
    /// <summary>
    /// Shows exactly one of the board and the original area held in the board's OagRef.Original.
    /// While the board shows, the title's LocalizeStringEvent is disabled and its text set to
    /// evalTitle. The toggle's text always names the view a click switches to.
    /// </summary>
    static void ShowBoard(Transform board, TMP_Text title, Transform toggle, bool on)
    {
        board.gameObject.SetActive(on);
        board.GetComponent<OagRef>().Original.SetActive(!on);
        if (title != null)
        {
            var loc = title.GetComponent("LocalizeStringEvent") as Behaviour;
            if (loc != null)
            {
                loc.enabled = !on;            // 本地化開著會把標題覆蓋掉
                if (!on)
                {
                    // The component is reached only by type name, hence reflection. If there is no
                    // RefreshString, the title keeps whatever text it had.
                    var refresh = loc.GetType().GetMethod("RefreshString");
                    if (refresh != null) refresh.Invoke(loc, null);
                }
            }
            if (on) title.text = OagScore.L("evalTitle");
        }
        toggle.Find("Text").GetComponent<TextMeshProUGUI>().text =
            OagScore.L(on ? "showAchievements" : "showEvaluation");
    }

    /// <summary>
    /// Creates one text cell anchored at the content's top-left. y is measured downward from the
    /// top and negated for anchoredPosition. Auto-sizing lets a size of 20 shrink to 12.
    /// </summary>
    static TextMeshProUGUI Cell(Transform parent, TMP_Text style, string text,
        float x, float y, float w, float h, TextAlignmentOptions align, float size)
    {
        var t = OagScore.NewText(parent, "OagCell", style);
        var rt = t.rectTransform;
        rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
        t.alignment = align;
        t.fontSize = size;
        t.color = Ink;
        t.text = text;
        t.enableAutoSizing = true;            // 格子放不下就縮，不溢到隔壁欄
        t.fontSizeMax = size;
        t.fontSizeMin = size * 0.6f;
        return t;
    }

    // 段落文字：往下長、照內容撐高，不截斷／不重疊
    static TextMeshProUGUI Paragraph(Transform parent, TMP_Text style, string text,
        float x, float y, float width, float scale = 1f)
    {
        // Built as a Cell, then auto-sizing is off and wrapping on. Height is the wrapped text's
        // preferred height, but at least 1.3 times the scaled size: style size 20 at scale 0.78
        // gives 15.6, so at least 20.28. Callers advance y by this height.
        float size = style.fontSize * scale;
        var t = Cell(parent, style, text, x, y, width, size * 2f,
            TextAlignmentOptions.TopLeft, size);
        t.enableAutoSizing = false;
        t.enableWordWrapping = true;
        t.lineSpacing = style.lineSpacing;
        t.paragraphSpacing = style.paragraphSpacing;
        t.rectTransform.sizeDelta = new Vector2(width,
            System.Math.Max(size * 1.3f, t.GetPreferredValues(text, width, 0f).y));
        return t;
    }

    /// <summary>
    /// A plain colored rectangle placed like a Cell, used for row backgrounds and 0.7-high divider
    /// lines; it takes no raycasts.
    /// </summary>
    static void Band(Transform parent, float x, float y, float w, float h, Color color)
    {
        var go = new GameObject("OagBand", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
        var img = go.AddComponent<Image>();
        img.color = color;
        img.raycastTarget = false;
    }

    /// <summary>
    /// The area to cover is the ScrollRect found on or above AchievementsTransform, else
    /// AchievementsTransform itself. Its parent is the window root, and the root's parent, if any,
    /// is the frame. Board and toggle are looked up by name under these, so they are built once and
    /// reused.
    /// </summary>
    public static void Apply(AdventurerOverviewCO co)
    {
        if (!OagScore.Active()) return;
        var achievements = OagScore.F<Transform>(co, "AchievementsTransform");
        var bio = OagScore.F<TextMeshProUGUI>(co, "BioText");
        if (achievements == null || bio == null) return;

        // 成就區內容（有 ScrollRect 就取它本身）
        var scroll = achievements.GetComponentInParent<ScrollRect>(true);
        var panel = scroll != null ? scroll.transform : achievements;
        var windowRoot = panel.parent;
        var frame = windowRoot.parent != null ? windowRoot.parent : windowRoot;
        var title = Title(frame, panel);

        var board = windowRoot.Find("OagBoard");
        var toggle = frame.Find("OagToggle");
        // The overview's instance ID keys the user's view choice, so the choice holds across
        // UpdateUI calls on the same overview.
        int key = co.GetInstanceID();

        if (board == null)
        {
            // 板子疊在原板子位置（照抄其 RectTransform 設定）
            var origin = (RectTransform)panel;
            var boardGo = new GameObject("OagBoard", typeof(RectTransform));
            boardGo.transform.SetParent(windowRoot, false);
            // The sibling index right after the original makes the board draw on top of it.
            boardGo.transform.SetSiblingIndex(panel.GetSiblingIndex() + 1);
            boardGo.AddComponent<OagRef>().Original = panel.gameObject;
            board = boardGo.transform;
            var rt = (RectTransform)board;
            rt.anchorMin = origin.anchorMin;
            rt.anchorMax = origin.anchorMax;
            rt.pivot = origin.pivot;
            rt.anchoredPosition = origin.anchoredPosition;
            rt.sizeDelta = origin.sizeDelta;
            // A clear Image plus RectMask2D clips scrolled content to the board's rect, and the
            // Image gives the ScrollRect a raycast target for drag and scroll input.
            boardGo.AddComponent<Image>().color = Color.clear;
            boardGo.AddComponent<RectMask2D>();

            var content = new GameObject("Content", typeof(RectTransform));
            content.transform.SetParent(board, false);
            var cont = (RectTransform)content.transform;
            // Content is pinned to the top and stretches horizontally. Draw sets its height, and
            // the board itself is the viewport.
            cont.anchorMin = new Vector2(0f, 1f);
            cont.anchorMax = new Vector2(1f, 1f);
            cont.pivot = new Vector2(0.5f, 1f);
            var sr = boardGo.AddComponent<ScrollRect>();
            sr.viewport = rt;
            sr.content = cont;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 20f;

            // 切換鈕：與標題同高、靠原板子右緣
            var tg = new GameObject("OagToggle", typeof(RectTransform));
            tg.transform.SetParent(frame, false);
            tg.AddComponent<OagRef>();
            toggle = tg.transform;
            var trt = (RectTransform)toggle;
            trt.anchorMax = trt.anchorMin = new Vector2(0.5f, 0.5f);
            trt.pivot = new Vector2(1f, 0.5f);          // 靠板子右緣往左長
            trt.sizeDelta = new Vector2(80f, 14f);
            var corners = new Vector3[4];
            origin.GetWorldCorners(corners);            // 0 左下 1 左上 2 右上 3 右下
            // Vertical position follows the title's world y, or the board's top-left corner when
            // there is no title. The right-pivoted button ends at the board's top-right corner x.
            float lineY = title != null ? title.transform.position.y : corners[1].y;
            toggle.position = new Vector3(corners[2].x, lineY, corners[2].z);
            trt.anchoredPosition += new Vector2(-6f, 0f);       // 距板子右緣一點

            // Label style copies BioText. The Button sits on the label, whose raycastTarget is
            // turned on so clicks reach it.
            var label = OagScore.NewText(toggle, "Text", bio);
            var lrt = label.rectTransform;
            lrt.anchorMin = Vector2.zero;
            lrt.anchorMax = Vector2.one;
            lrt.offsetMax = lrt.offsetMin = Vector2.zero;
            label.alignment = TextAlignmentOptions.MidlineRight;
            label.fontSize = bio.fontSize * 0.85f;
            label.color = new Color(0.55f, 0.36f, 0.12f);
            label.raycastTarget = true;
            // Flips the view. Showing the board removes this overview from PreferAchievements and
            // showing achievements adds it, so later UpdateUI calls keep the choice. key, board,
            // title and toggle are captured from the call that built the button.
            label.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                bool showScore = !board.gameObject.activeSelf;
                if (showScore) PreferAchievements.Remove(key);
                else PreferAchievements.Add(key);
                ShowBoard(board, title, toggle, showScore);
            });
        }

        // Last among the frame's children, so it draws above other frame content.
        toggle.SetAsLastSibling();
        var evaluation = OagScore.Get(OagScore.F<Character>(co, "Character"));
        // A string status is handled like a missing result: the toggle is hidden and the original
        // area shown. Only a missing result gives Watch a callback that runs Apply again.
        bool hasBoard = evaluation != null && evaluation["status"].Type != JTokenType.String;
        toggle.gameObject.SetActive(hasBoard);
        if (!hasBoard)
        {
            ShowBoard(board, title, toggle, false);
            if (evaluation == null)
                OagScore.Watch(co, () => Apply(co));
            return;
        }
        // The board is the default view; achievements show only after the user picked them on this
        // overview.
        ShowBoard(board, title, toggle, !PreferAchievements.Contains(key));

        // 表格字型沿用成就行的描述文字
        var lineUI = OagScore.F<GameObject>(co, "AchievementLineUIPrefab")
            .GetComponent<AchievementLineUI>();
        Draw(board, co, bio, OagScore.F<TextMeshProUGUI>(lineUI, "DescriptionText"),
            evaluation["board"]);
    }

    /// 複製特質行當圖示（縮放到指定大小、置於左上），回傳原特質行的名稱文字
    static string Icon(Transform board, Component src, float x, float y, float size)
    {
        // The clone gets Trait, Character and TextManager set through Traverse from the source
        // line's values.
        var go = Object.Instantiate(src.gameObject, board);
        go.name = "OagCell";
        var copy = go.GetComponent(src.GetType());
        foreach (var f in new[] { "Trait", "Character", "TextManager" })
            Traverse.Create(copy).Field(f).SetValue(Traverse.Create(src).Field(f).GetValue());
        // 名稱另用格子顯示，複製體的名稱藏起
        var name = OagScore.F<TextMeshProUGUI>(src, "Name");
        var nameCopy = OagScore.F<TextMeshProUGUI>(copy, "Name");
        if (nameCopy != null) nameCopy.gameObject.SetActive(false);

        var rt = (RectTransform)go.transform;
        var srcRt = (RectTransform)src.transform;
        // A uniform scale fits the source's larger side into size: a 200 by 50 line with size 32
        // gives k = 0.16 and draws 32 by 8. The floor of 1 keeps an empty rect from dividing by
        // zero.
        float k = size / System.Math.Max(1f, System.Math.Max(
            srcRt.rect.width, srcRt.rect.height));
        rt.anchorMax = rt.anchorMin = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.sizeDelta = srcRt.rect.size;
        rt.localScale = new Vector3(k, k, 1f);
        rt.anchoredPosition = new Vector2(x, -y);
        return name != null ? name.text : "";           // 徽紋名稱作格子文字
    }

    /// <summary>
    /// Redraws from bd, which holds columns (name, primary), rows (traitId, label or stars, values,
    /// optional total), conclusion and hint. Positions use a y that runs down from the content top;
    /// each section adds its height plus a gap. The final y sets the content height the ScrollRect
    /// scrolls over.
    /// </summary>
    static void Draw(Transform board, AdventurerOverviewCO co, TMP_Text prose,
        TMP_Text style, JToken bd)
    {
        var content = board.Find("Content");
        foreach (Transform c in content)                    // 重畫前清掉舊格子
        {
            c.gameObject.SetActive(false);                  // Destroy 要幀末才執行
            Object.Destroy(c.gameObject);                   // ⇒ 先藏起，不跟新的疊在一起
        }
        float width = ((RectTransform)board).rect.width;
        const float pad = 8f;
        float size = style.fontSize;
        // Row sizes scale with the description font size. Size 20 gives header rows 34 high, body
        // rows at least 42, gaps of 4 and a 32-unit trait icon.
        float rowH = size * 1.7f;
        float rowMinH = size * 2.1f;
        float gap = size * 0.2f;
        float primW = size * 1.6f;

        // 特質 ID → 面板上的特質行
        var traits = new Dictionary<string, Component>();
        foreach (Component line in OagScore.F<IEnumerable>(co, "TraitUIs"))
        {
            var t = OagScore.F<object>(line, "Trait");
            if (t != null && line.gameObject.activeSelf)
                traits[OagScore.F<string>(t, "ID")] = line;
        }

        // 標籤欄寬 = 最長標籤（上限為板寬 45%）
        float labelW = System.Math.Max(74f, size * 6.8f);
        // Trait rows measure the trait name plus icon and 12 of spacing, other rows their label
        // plus 8. Both use 0.9 of the preferred width to match the 0.9 font size of the label
        // cells.
        foreach (JToken row in bd["rows"])
        {
            if (row["traitId"] != null && traits.TryGetValue((string)row["traitId"], out var li))
                labelW = System.Math.Max(labelW,
                    style.GetPreferredValues(OagScore.F<TextMeshProUGUI>(li, "Name").text).x
                    * 0.9f + primW + 12f);
            else if (row["label"] != null)
                labelW = System.Math.Max(labelW,
                    style.GetPreferredValues((string)row["label"]).x * 0.9f + 8f);
        }
        labelW = System.Math.Min(width * 0.45f, labelW);
        // The rest of the width is split evenly among columns, and Max(1, ...) guards an empty
        // column list. Width 400 and labelW 120 with 4 columns give (400 − 16 − 120) / 4 = 66.
        float cellW = (width - pad * 2f - labelW) / System.Math.Max(1, ((JArray)bd["columns"]).Count);
        float y = pad;

        // 警句 → 星星表 → 說明
        var lead = Paragraph(content, prose, (string)bd["conclusion"], pad, y, width - pad * 2f);
        y += lead.rectTransform.sizeDelta.y + prose.fontSize * 0.6f;

        int col = 0;
        Cell(content, style, OagScore.L("sourceRow"), pad + 4f, y, labelW - 4f,
            rowH, TextAlignmentOptions.MidlineLeft, size * 0.9f);
        foreach (JToken column in bd["columns"])
        {
            // The primary class's header gets a gold star in front, and every header is bold.
            string name = ((bool)column["primary"] ? "<color=#a0700a>★</color>" : "") + (string)column["name"];
            Cell(content, style, "<b>" + name + "</b>", pad + labelW + cellW * col++, y, cellW,
                rowH, TextAlignmentOptions.Center, size * 0.95f);
        }
        y += rowH + gap;
        Band(content, pad, y, width - pad * 2f, 0.7f, new Color(Ink.r, Ink.g, Ink.b, 0.5f));
        y += gap * 2f;

        foreach (JToken row in bd["rows"])
        {
            bool trait = row["traitId"] != null;
            bool total = (bool?)row["total"] ?? false;
            var stars = row["stars"] as JArray;
            // 星星多時格子隨行數長高
            float badge = size * 1.1f;
            float starW = size * 3.7f;
            // per is how many stars fit on one line of the label column, at least 1. With labelW
            // 120 and size 20, starW is 74 and (120 − 8) / 74 = 1.5 gives 1. Three stars then make
            // the row ceil(3 / 1) × 34 = 102 high instead of the 42 minimum.
            int per = System.Math.Max(1, (int)((labelW - 8f) / starW));    // 一列星星
            float height = rowMinH;
            if (stars != null && stars.Count > 0)
                height = System.Math.Max(height, (float)System.Math.Ceiling(
                    (double)stars.Count / per) * rowH);
            if (total)                          // 合計列前加一條細線
            {
                y += gap;
                Band(content, pad, y, width - pad * 2f, 0.7f, new Color(Ink.r, Ink.g, Ink.b, 0.5f));
                y += gap * 2f;
            }
            Band(content, pad, y, width - pad * 2f, height,
                new Color(1f, 1f, 1f, total ? 0.55f : 0.35f));   // 合計列深、其餘淺

            if (trait)
            {
                // A trait row whose line is not on the panel gets no label, but its values are
                // still drawn.
                if (traits.TryGetValue((string)row["traitId"], out var line))
                {
                    string name = Icon(content, line, pad + 4f, y + (height - primW) / 2f, primW);
                    Cell(content, style, name, pad + primW + 8f, y, labelW - primW - 8f,
                        height, TextAlignmentOptions.MidlineLeft, size * 0.9f);
                }
            }
            else if (stars != null && stars.Count > 0)
            {
                // Each star entry is a text cell followed by a gold star glyph, wrapped per
                // entries to a line. On a single line the cells take the full row height to stay
                // vertically centered; otherwise each line is one rowH.
                for (int i = 0; i < stars.Count; i++)
                {
                    float bx = pad + 4f + i % per * starW;
                    float by = y + (i / per) * rowH;
                    float cellH = stars.Count <= per ? height : rowH;
                    Cell(content, style, (string)stars[i], bx, by, size * 2.4f,
                        cellH, TextAlignmentOptions.MidlineLeft, size * 0.9f);
                    Cell(content, style, "<color=#a0700a>★</color>", bx + size * 2.4f, by, badge,
                        cellH, TextAlignmentOptions.Center, badge);
                }
            }
            else
                Cell(content, style, total
                    ? "<b>" + (string)row["label"] + "</b>" : (string)row["label"],
                    pad + 4f, y, labelW - 4f, height, TextAlignmentOptions.MidlineLeft, size * 0.9f);

            col = 0;
            // Values are read as ints in header column order. Totals are bold, zeros muted and
            // negatives red.
            foreach (int v in (JArray)row["values"])
            {
                string text = total ? "<b>" + v + "</b>"
                    : v == 0 ? "<color=#a8987c>0</color>"
                    : v < 0 ? "<color=#b03a2e>" + v + "</color>" : v.ToString();
                Cell(content, style, text, pad + labelW + cellW * col++, y, cellW,
                    height, TextAlignmentOptions.Center, size);
            }
            y += height + gap;
            if (total) break;                   // 合計列就是最後一列
        }

        // Content is at least as tall as the board, so short content still fills the viewport.
        // Every redraw scrolls back to the top.
        y += prose.fontSize * 0.6f;
        var hint = Paragraph(content, prose, (string)bd["hint"], pad, y, width - pad * 2f, 0.78f);

        ((RectTransform)content).sizeDelta = new Vector2(0f, System.Math.Max(
            ((RectTransform)board).rect.height, y + hint.rectTransform.sizeDelta.y + pad));
        board.GetComponent<ScrollRect>().verticalNormalizedPosition = 1f;
    }
}
