/*
 * Open and Overview build a class goal window or an adventurer overview over the stub game
 * classes, and Frame sends Update to the one shared plugin so it evaluates them. Helpers then find
 * what the plugin drew by object name (OagStrip, OagPanel, OagBoard, OagToggle, OagCell), and the
 * asserts pin the scores, colors and texts it shows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Harmony 修補是整個程序共用的：外掛只載入一次，測試依序執行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// 如範例：BepInEx 載入外掛、遊戲開畫面並呼叫被修補的方法、SendMessage 走一幀，斷言外掛畫出的內容
public class ScreenTests
{
    /// <summary>
    /// Static fields run once, when the class is first used, so every test meets the same plugin
    /// instance.
    /// </summary>
    static readonly GameObject Host = new GameObject("BepInEx_Manager");
    static readonly OagScore Plugin = Host.AddComponent<OagScore>();

    /// <summary>
    /// Name equals ID here, so the Chinese class names the asserts expect in the panel and board
    /// are not read from CharacterClass.Name.
    /// </summary>
    static CharacterClass C(string id) => new CharacterClass { ID = id, Name = id };
    static readonly List<CharacterClass> Veteran =
        new[] { "Paladin", "Berserker", "Archmage", "Assassin", "Necromancer" }.Select(C).ToList();
    static readonly List<CharacterClass> Novice = new[] { "Fighter", "Acolyte", "Apprentice" }.Select(C).ToList();

    // 聖騎士 2+2+2+1×2=8、狂戰士 3+2+2×2=9、大法師 1；刺客無來源；害羞與 Unknown 不在表上
    static Character Hero() => new Character
    {
        CharacterClass = Veteran[0],
        Traits = { new Trait { ID = "Brave", Name = "勇敢" }, new Trait { ID = "Shy", Name = "害羞" } },
        Classes = { Novice[0], Novice[1] },
        Achievements = { new Achievement { ID = "DragonSlayer", Stars = 2 }, new Achievement { ID = "Unknown", Stars = 5 } }
    };

    /// <summary>
    /// SendMessage gives the plugin one Update call, which counts as one frame.
    /// </summary>
    static void Frame() => Host.SendMessage("Update");

    static ClassGoalWindowUI Open(Character ch)
    {
        var w = new GameObject("ClassGoalWindow", typeof(RectTransform)).AddComponent<ClassGoalWindowUI>();
        w.InitWindow(ch, Veteran, Novice);
        return w;
    }

    static AdventurerOverviewCO Overview(Character ch)
    {
        var co = new GameObject("AdventurerOverview", typeof(RectTransform)).AddComponent<AdventurerOverviewCO>();
        co.Character = ch;
        co.UpdateUI();
        return co;
    }

    /// <summary>
    /// Gives one entry per card in list order, with null where the strip is missing or hidden, so
    /// indices match the card lists.
    /// </summary>
    static string[] Strips(IEnumerable<ClassGoalUI> cards) => cards.Select(c => c.transform.Find("OagStrip"))
        .Select(s => s != null && s.gameObject.activeSelf ? s.GetComponentInChildren<TMP_Text>().text : null).ToArray();

    /// <summary>
    /// Null when the plugin made no panel, as happens with the config off.
    /// </summary>
    static string Panel(ClassGoalWindowUI w) =>
        w.PreviewLocation.transform.parent.Find("OagPanel")?.Find("Text").GetComponent<TMP_Text>().text;

    static Transform Board(AdventurerOverviewCO co) => co.AchievementsTransform.parent.parent.Find("OagBoard");

    /// <summary>
    /// Tags such as color or bold are stripped so only visible text is compared, and a cell without
    /// TMP_Text becomes [icon].
    /// </summary>
    static string Cells(AdventurerOverviewCO co) => string.Join("|", Board(co).Find("Content").Cast<Transform>()
        .Where(c => c.gameObject.name == "OagCell")
        .Select(c => c.GetComponent<TMP_Text>() is TMP_Text t ? Regex.Replace(t.text, "<[^>]*>", "") : "[icon]"));

    [Fact]
    public void WindowOpened_PendingThenBadgesAndRecommendedPreselected()
    {
        var hero = Hero();
        var w = Open(hero);
        Assert.Equal("評估中……", Panel(w));
        Frame();
        // Each veteran column keeps its own color, and Assassin and Necromancer have no source, so
        // they get no strip; Berserker's 9 is the highest and is preselected.
        Assert.Equal(new[] { "<color=#f2c94c>+8</color>", "<color=#eb5757>+9</color>", "<color=#56ccf2>+1</color>", null, null },
            Strips(w.VeteranClasses));
        Assert.Same(w.VeteranClasses[1], w.CurrentSelectedGoalUI);
        // The panel lists each source for the selected class: 3 + 2 + 4 = 9, where the two-star
        // achievement doubles its 2.
        Assert.Equal("<b>狂戰士</b>  合計 +9\n勇敢 +3\n戰士 +2\n屠龍者 +4", Panel(w));

        hero.Classes.Add(Novice[2]);            // 學了學徒再開視窗：照新的來源重評
        w = Open(hero);
        Frame();
        // Archmage goes from +1 to +4, so Apprentice adds 3 to it.
        Assert.Equal("<color=#56ccf2>+4</color>", Strips(w.VeteranClasses)[2]);
    }

    [Fact]
    public void CardSelected_PanelFollowsAndNoviceCardsShowWhatTheyGive()
    {
        var w = Open(Hero());
        Frame();
        // Novice strips show what each learned class gives the selected Berserker: Fighter gives
        // 2, Acolyte gives nothing, and the unlearned Apprentice gets no strip.
        Assert.Equal(new[] { "<color=#8fd3ff>+2</color>", null, null }, Strips(w.NoviceClasses));
        w.OnSelectClassLearnUIButton(w.VeteranClasses[2]);
        // Selecting a card updates the panel and strips at once, with no frame, and Archmage's 1
        // comes from Acolyte.
        Assert.Equal("<b>大法師</b>  合計 +1\n侍僧 +1", Panel(w));
        Assert.Equal(new[] { null, "<color=#8fd3ff>+1</color>", null }, Strips(w.NoviceClasses));
    }

    [Fact]
    public void NoClass_MainClassPanelOrOutsideEvaluation()
    {
        var w = Open(Hero());
        Frame();
        w.OnNoClassButton();
        Assert.StartsWith("<b>聖騎士</b>  合計 +8\n", Panel(w));

        var novice = Hero();
        // A novice main class has no panel to fall back on, so the out-of-range message shows.
        novice.CharacterClass = Novice[0];
        w = Open(novice);
        Frame();
        w.OnNoClassButton();
        Assert.Equal("此職業不在評估範圍內。", Panel(w));
    }

    [Fact]
    public void Overview_BoardOverAchievementsAndToggleChoiceHolds()
    {
        var co = Overview(Hero());
        Frame();
        // Cells read row by row: a header with the main class starred, then traits, learned
        // classes and the achievement, then totals of 8, 9, 1 and 0; Shy and Unknown get no rows.
        Assert.Equal("最適合進階為狂戰士（+9）。|來源|★聖騎士|狂戰士|大法師|刺客|[icon]|勇敢|2|3|0|0"
            + "|戰士|2|2|0|0|侍僧|2|0|1|0|2|★|2|4|0|0|合計|8|9|1|0"
            + "|數字為各來源對該職業的加減分；成就依星數倍計，★ 為主職業。", Cells(co));
        Assert.True(co.TraitUIs[0].Name.gameObject.activeSelf);         // 藏的是圖示複製體的名稱
        Assert.False(co.AchievementsTransform.parent.gameObject.activeSelf);
        var title = co.transform.Find("Title").GetComponent<TMP_Text>();
        Assert.Equal("職業評估", title.text);

        var toggle = co.transform.Find("OagToggle").Find("Text");
        toggle.GetComponent<Button>().onClick.Invoke();
        // UpdateUI runs again after the click, which shows that the chosen view holds through a
        // refresh.
        co.UpdateUI();
        Assert.Equal("成就", title.text);
        Assert.Equal("看評估", toggle.GetComponent<TMP_Text>().text);
        Assert.True(co.AchievementsTransform.parent.gameObject.activeSelf);
        Assert.False(Board(co).gameObject.activeSelf);
    }

    [Fact]
    public void NothingInTable_StatusNoStripsNoToggle()
    {
        var ch = new Character { CharacterClass = Novice[0], Traits = { new Trait { ID = "Shy" } } };
        var w = Open(ch);
        var co = Overview(ch);
        Frame();
        Assert.Equal("沒有可評估的特質、職業或成就。", Panel(w));
        Assert.All(Strips(w.VeteranClasses.Concat(w.NoviceClasses)), Assert.Null);
        Assert.False(co.transform.Find("OagToggle").gameObject.activeSelf);
        Assert.True(co.AchievementsTransform.parent.gameObject.activeSelf);
    }

    // 規則：沒有合計高於 0 就不推薦、不預選；沒有來源動到的職業沒有名牌
    [Fact]
    public void NoTotalAboveZero_NoRecommendationAndUnmovedClassesWithoutBadge()
    {
        var ch = new Character { CharacterClass = Novice[0], Traits = { new Trait { ID = "Coward", Name = "膽小" } } };
        var w = Open(ch);
        var co = Overview(ch);
        Frame();
        Assert.Null(w.CurrentSelectedGoalUI);
        // Coward only subtracts, 1 from Paladin and 2 from Berserker, so no total is above 0 and
        // nothing is preselected.
        Assert.Equal(new[] { "<color=#f2c94c>-1</color>", "<color=#eb5757>-2</color>", null, null, null },
            Strips(w.VeteranClasses));
        Assert.StartsWith("目前沒有適合的老手職業。|", Cells(co));
    }

    [Fact]
    public void ConfigOff_NeitherScreenTouched()
    {
        // Binding the same section and key returns the entry the plugin reads, and finally turns
        // it back on for the other tests that share the plugin.
        var entry = Plugin.Config.Bind("General", "Enabled", true, "");
        entry.Value = false;
        try
        {
            var w = Open(Hero());
            var co = Overview(Hero());
            Frame();
            Assert.Null(Panel(w));
            Assert.All(Strips(w.VeteranClasses), Assert.Null);
            Assert.Null(co.transform.Find("OagToggle"));
        }
        finally { entry.Value = true; }
    }
}
