// 替身：遊戲本體（角色、職業目標視窗、冒險者總覽）的簡化版，只有 OagScore 讀取的欄位；
// 被修補的方法不可內聯，Harmony 才掛得上
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;

public class CharacterClass { public string ID, Name; }
public class Trait { public string ID, Name; }
public class Achievement { public string ID; public int Stars; }

public class Character
{
    public CharacterClass CharacterClass;
    public List<Trait> Traits = new List<Trait>();
    public List<CharacterClass> Classes = new List<CharacterClass>();
    public List<Achievement> Achievements = new List<Achievement>();
}

static class Ui
{
    public static T Add<T>(Transform parent, string name, float w, float h) where T : Component, new()
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(w, h);
        return go.AddComponent<T>();
    }

    public static TextMeshProUGUI Text(Transform parent, string name, string text, float size)
    {
        var t = Add<TextMeshProUGUI>(parent, name, 160f, size * 1.5f);
        t.text = text;
        t.fontSize = size;
        return t;
    }
}

public class ClassGoalUI : MonoBehaviour
{
    public CharacterClass CharacterClass;
    public bool Interactable = true;
    public TextMeshProUGUI ClassLabelText;
}

public class ClassGoalWindowUI : MonoBehaviour
{
    public Character Character;
    public List<ClassGoalUI> VeteranClasses = new List<ClassGoalUI>(), NoviceClasses = new List<ClassGoalUI>();
    public ClassGoalUI CurrentSelectedGoalUI;
    public GameObject PreviewLocation;

    // 卡片：ClassGoalUI > 徽記 > ClassLabelText；預覽位置掛在預覽框下
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitWindow(Character character, List<CharacterClass> veteran, List<CharacterClass> novice)
    {
        Character = character;
        foreach (var (list, classes) in new[] { (VeteranClasses, veteran), (NoviceClasses, novice) })
            foreach (var c in classes)
            {
                var card = Ui.Add<ClassGoalUI>(transform, "ClassGoalUI", 120f, 160f);
                card.CharacterClass = c;
                var badge = new GameObject("Badge", typeof(RectTransform)).transform;
                badge.SetParent(card.transform, false);
                ((RectTransform)badge).sizeDelta = new Vector2(100f, 20f);
                card.ClassLabelText = Ui.Text(badge, "ClassLabelText", c.Name, 14f);
                list.Add(card);
            }
        var preview = Ui.Add<RectMask2D>(transform, "Preview", 300f, 400f);
        PreviewLocation = new GameObject("PreviewLocation");
        PreviewLocation.transform.SetParent(preview.transform, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadClasses() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectClassLearnUIButton(ClassGoalUI ui) => CurrentSelectedGoalUI = ui;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNoClassButton() => CurrentSelectedGoalUI = null;
}

public class TraitUI : MonoBehaviour
{
    public Trait Trait;
    public Character Character;
    public object TextManager;
    public TextMeshProUGUI Name;
}

public class AchievementLineUI : MonoBehaviour { public TextMeshProUGUI DescriptionText; }

public class AdventurerOverviewCO : MonoBehaviour
{
    public Character Character;
    public Transform AchievementsTransform;
    public TextMeshProUGUI BioText;
    public List<TraitUI> TraitUIs = new List<TraitUI>();
    public GameObject AchievementLineUIPrefab;

    // 首次建出面板：標題（本地化、最高）、簡介、特質行、成就捲動區
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateUI()
    {
        if (BioText != null) return;
        var title = Ui.Text(transform, "Title", "成就", 18f);
        title.transform.position = new Vector3(0f, 300f, 0f);
        title.gameObject.AddComponent<LocalizeStringEvent>().Value = title.text;
        BioText = Ui.Text(transform, "Bio", "來自北方的冒險者。", 14f);
        foreach (var t in Character.Traits)
        {
            var line = Ui.Add<TraitUI>(transform, "TraitUI", 160f, 32f);
            line.Trait = t;
            line.Character = Character;
            line.Name = Ui.Text(line.transform, "Name", t.Name, 14f);
            TraitUIs.Add(line);
        }
        var root = Ui.Add<RectMask2D>(transform, "AchievementsWindow", 400f, 300f);
        var scroll = Ui.Add<ScrollRect>(root.transform, "Scroll", 0f, 0f);
        var rt = (RectTransform)scroll.transform;
        rt.anchorMax = Vector2.one;
        AchievementsTransform = new GameObject("Content", typeof(RectTransform)).transform;
        AchievementsTransform.SetParent(rt, false);
        AchievementLineUIPrefab = new GameObject("AchievementLine", typeof(RectTransform));
        AchievementLineUIPrefab.AddComponent<AchievementLineUI>().DescriptionText =
            Ui.Text(AchievementLineUIPrefab.transform, "Description", "", 12f);
    }
}
