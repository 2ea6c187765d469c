// Stand-in for Azumatt's AzuClock mod (small working replacement; the mod cannot be had here): the in-game clock drawn top-right.
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AzuClock
{
    [BepInPlugin("Azumatt.AzuClock", "AzuClock", "1.1.0")]
    public class AzuClockPlugin : BaseUnityPlugin
    {
        public static Rect _windowRect;
        public static GUIStyle Style;
        public static string NewTimeString = "";
        private static readonly MethodInfo currentDay = AccessTools.Method(typeof(EnvMan), "GetCurrentDay");
        private static readonly FieldInfo dayFraction = AccessTools.Field(typeof(EnvMan), "m_smoothDayFraction");

        private void Awake()
        {
            Style = new GUIStyle { fontSize = 20, alignment = TextAnchor.MiddleCenter };
            Style.normal.textColor = Color.white;
            _windowRect = new Rect(Screen.width - 210f, 10f, 200f, 40f);
            NewTimeString = "";
        }

        private void Update()
        {
            if (EnvMan.instance == null) { NewTimeString = ""; return; }
            int day = (int)currentDay.Invoke(EnvMan.instance, null);
            float fraction = (float)dayFraction.GetValue(EnvMan.instance);
            int minutes = (int)((fraction - Mathf.Floor(fraction)) * 1440f);
            NewTimeString = "Day " + day.ToString(CultureInfo.InvariantCulture) + "  " + (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnGUI()
        {
            if (!string.IsNullOrEmpty(NewTimeString)) GUI.Label(_windowRect, NewTimeString, Style);
        }
    }
}
