// Stand-in for BepInEx Configuration Manager (small working replacement; the mod cannot be had here): F1 opens and closes its settings window.
using BepInEx;
using UnityEngine;

namespace ConfigurationManager
{
    [BepInPlugin("com.bepis.bepinex.configurationmanager", "Configuration Manager", "18.0")]
    public class ConfigurationManager : BaseUnityPlugin
    {
        public bool DisplayingWindow { get; set; }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F1)) DisplayingWindow = !DisplayingWindow;
        }

        private void OnGUI()
        {
            if (DisplayingWindow) GUI.Box(new Rect(Screen.width * 0.5f - 300f, 100f, 600f, 40f), "Configuration Manager");
        }
    }
}
