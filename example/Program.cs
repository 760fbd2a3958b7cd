// 範例：扮演 BepInEx 與遊戲，載入外掛、依遊戲順序開兩個畫面，印出外掛畫了什麼
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The plugin lives on this host, and each later SendMessage("Update") reaches it here.
var host = new GameObject("BepInEx_Manager");
host.AddComponent<OagScore>();                         // BepInEx 載入外掛

CharacterClass C(string id, string name) => new CharacterClass { ID = id, Name = name };
// Window cards are built in list order, so the badges print in this order too.
var veteran = new List<CharacterClass> { C("Paladin", "聖騎士"), C("Berserker", "狂戰士"),
    C("Archmage", "大法師"), C("Assassin", "刺客"), C("Necromancer", "死靈法師") };
var novice = new List<CharacterClass> { C("Fighter", "戰士"), C("Acolyte", "侍僧"),
    C("Apprentice", "學徒"), C("Rogue", "盜賊") };
// A Paladin main class, two learned novice classes, two traits and two starred achievements give
// several sources to evaluate.
var hero = new Character
{
    CharacterClass = veteran[0],
    Traits = { new Trait { ID = "Brave", Name = "勇敢" }, new Trait { ID = "Shy", Name = "害羞" } },
    Classes = { novice[0], novice[1] },
    Achievements = { new Achievement { ID = "DragonSlayer", Stars = 2 }, new Achievement { ID = "Librarian", Stars = 1 } }
};
var stranger = new Character { CharacterClass = novice[3], Traits = { new Trait { ID = "Shy", Name = "害羞" } } };

var win = new GameObject("ClassGoalWindow", typeof(RectTransform)).AddComponent<ClassGoalWindowUI>();
win.InitWindow(hero, veteran, novice);
win.LoadClasses();
// This prints before any frame reaches the plugin, so it shows the window just after opening.
Goal("開啟職業目標視窗");
// SendMessage calls Update on every component of the host, which gives the plugin one frame.
host.SendMessage("Update");                             // 下一幀
Goal("一幀後");
// No frame runs before printing, so this shows what the selection call alone changes.
win.OnSelectClassLearnUIButton(win.VeteranClasses[2]);
Goal("選取大法師");
win.OnNoClassButton();
Goal("不選職業");

var co = new GameObject("AdventurerOverview", typeof(RectTransform)).AddComponent<AdventurerOverviewCO>();
co.Character = hero;
co.UpdateUI();
Board("冒險者總覽", co);
// The Button sits on the toggle's Text child, and two clicks switch there and back.
var toggle = co.transform.Find("OagToggle").Find("Text");
toggle.GetComponent<Button>().onClick.Invoke();
Board("按切換鈕", co);
toggle.GetComponent<Button>().onClick.Invoke();
Board("再按一次", co);

hero.Classes.Add(novice[2]);                            // 學了新職業再開視窗：照新的來源重評
// A new window is built so that the next frame evaluates again with Apprentice learned.
win = new GameObject("ClassGoalWindow", typeof(RectTransform)).AddComponent<ClassGoalWindowUI>();
win.InitWindow(hero, veteran, novice);
host.SendMessage("Update");
Goal("學會學徒後重開視窗");

win = new GameObject("ClassGoalWindow", typeof(RectTransform)).AddComponent<ClassGoalWindowUI>();
win.InitWindow(stranger, veteran, novice);
co = new GameObject("AdventurerOverview", typeof(RectTransform)).AddComponent<AdventurerOverviewCO>();
co.Character = stranger;
co.UpdateUI();
// One frame serves both screens because both were opened before it.
host.SendMessage("Update");
Goal("表上沒有來源的角色");
Board("表上沒有來源的角色", co);

// Returns null when there is no TMP_Text, which Board prints as the icon placeholder.
string Text(Transform t) => t.GetComponent<TMP_Text>()?.text;

void Goal(string step)
{
    Console.WriteLine("== " + step);
    // Only cards with an active OagStrip child get a line.
    foreach (var card in win.VeteranClasses.Concat(win.NoviceClasses))
    {
        var strip = card.transform.Find("OagStrip");
        if (strip != null && strip.gameObject.activeSelf)
            Console.WriteLine("  名牌 " + card.CharacterClass.Name + "：" + Text(strip.Find("ClassLabelText")));
    }
    Console.WriteLine("  選取：" + (win.CurrentSelectedGoalUI?.CharacterClass.Name ?? "無"));
    // The panel is a child of the preview frame that holds PreviewLocation, and its line breaks
    // become slashes so it prints on one line.
    var panel = win.PreviewLocation.transform.parent.Find("OagPanel");
    Console.WriteLine("  面板：" + Text(panel.Find("Text")).Replace("\n", " / "));
}

void Board(string step, AdventurerOverviewCO o)
{
    Console.WriteLine("== " + step);
    Console.WriteLine("  標題：" + Text(o.transform.Find("Title")));
    var toggle = o.transform.Find("OagToggle");
    Console.WriteLine("  切換鈕：" + (toggle.gameObject.activeSelf ? Text(toggle.Find("Text")) : "（隱藏）"));
    var board = o.AchievementsTransform.parent.parent.Find("OagBoard");
    Console.WriteLine("  原成就區：" + (o.AchievementsTransform.parent.gameObject.activeSelf ? "顯示" : "隱藏"));
    if (!board.gameObject.activeSelf) return;
    // Cells with the same anchored y make one row, in first-seen order, and cells without text
    // print as the placeholder.
    foreach (var row in board.Find("Content").Cast<Transform>().Where(c => c.gameObject.name == "OagCell")
        .GroupBy(c => ((RectTransform)c).anchoredPosition.y))
        Console.WriteLine("  | " + string.Join(" | ", row.Select(c => Text(c) ?? "[特質圖示]")));
}
