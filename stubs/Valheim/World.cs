// Stand-in for Valheim's world services (plain game stand-in; the game cannot be had here): EnvMan, Game, ZInput, Localization.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

// World time: a plain day length; the day count and the fraction of the day advance with game time.
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    private double m_totalSeconds;
    private float m_smoothDayFraction;

    private void Awake() { instance = this; SetTime(1, 0.25f); }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// The clock here counts up on its own by Unity's Time.deltaTime and starts on day 1 at a
    /// quarter of the day, instead of following the networked game time that the game's EnvMan
    /// reads, so separate clients do not share a time of day.
    /// </summary>
    private void Update() { m_totalSeconds += Time.deltaTime; m_smoothDayFraction = GetDayFraction(); }

    public void SetTime(int day, float fraction) { m_totalSeconds = (day + Mathf.Repeat(fraction, 1f)) * m_dayLengthSec; m_smoothDayFraction = GetDayFraction(); }
    public double GetTotalSeconds() { return m_totalSeconds; }
    public float GetDayFraction() { double days = m_totalSeconds / m_dayLengthSec; return (float)(days - System.Math.Floor(days)); }
    public int GetDay(double time) { return (int)(time / m_dayLengthSec); }
    private int GetCurrentDay() { return GetDay(m_totalSeconds); }
    public bool IsDay() { float f = GetDayFraction(); return f >= 0.25f && f <= 0.75f; }
    public bool IsNight() { return !IsDay(); }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_foodRate = 1f;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

// Key bindings by button name, as the settings would bind them.
public class ZInput
{
    public static ZInput instance;
    private readonly Dictionary<string, string> m_bindings = new Dictionary<string, string> { { "GP", "F" }, { "Use", "E" }, { "Hide", "R" }, { "Jump", "Space" }, { "Inventory", "Tab" }, { "Map", "M" }, { "Chat", "Return" }, { "Block", "Mouse2" }, { "Attack", "Mouse1" } };
    public static void Initialize() { if (instance == null) instance = new ZInput(); }
    public void SetBinding(string name, string key) { m_bindings[name] = key; }
    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false) { return m_bindings.TryGetValue(name, out string key) ? key : emptyStringOnMissing ? "" : name; }
}

// English texts for the $tokens the game shows; a token it does not know stays as it is.
public class Localization
{
    private static Localization s_instance;
    public static Localization instance { get { if (s_instance == null) s_instance = new Localization(); return s_instance; } }
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "msg_food_done", "Your food has worn off" }, { "msg_nomore", "You can't eat more" }, { "msg_isfull", "You are too full" },
        { "msg_ate", "You ate" }, { "msg_added", "Added" }, { "msg_skillup", "Skill improved" }, { "hud_ready", "Ready" },
        { "hud_powernotready", "Power not ready" }
    };

    public Localization()
    {
        foreach (Skills.SkillType type in System.Enum.GetValues(typeof(Skills.SkillType)))
        {
            StringBuilder words = new StringBuilder();
            foreach (char c in type.ToString()) { if (char.IsUpper(c) && words.Length > 0) words.Append(' '); words.Append(c); }
            m_words["skill_" + type.ToString().ToLowerInvariant()] = words.ToString();
        }
    }

    public void AddWord(string key, string text) { m_words[key] = text; }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        StringBuilder result = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            int start = text.IndexOf('$', i);
            if (start < 0) { result.Append(text, i, text.Length - i); break; }
            result.Append(text, i, start - i);
            int end = start + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string key = text.Substring(start + 1, end - start - 1);
            result.Append(m_words.TryGetValue(key, out string word) ? word : text.Substring(start, end - start));
            i = end;
        }
        return result.ToString();
    }
}
