// Stand-in for the game (Kerbal Space Program): written from KerbinHighways' calls.
using System.Collections.Generic;
using UnityEngine;

namespace KSP.UI
{
    public class UIMasterController : MonoBehaviour
    {
        public static UIMasterController Instance { get; private set; }
        // Host-facing: F2 flips it (GameHost.ToggleUI fires onHideUI/onShowUI).
        public bool IsUIShowing { get; set; } = true;
        void Awake() { Instance = this; }
        void OnDestroy() { if (Instance == this) Instance = null; }
    }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncher : MonoBehaviour
    {
        [System.Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32, ALWAYS = 127 }

        public static ApplicationLauncher Instance { get; private set; }
        public static bool Ready { get; private set; }
        // Host-facing: the buttons added, in order.
        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        void Awake() { Instance = this; }

        // Ready on its first frame, after the scene's addons have started.
        void Update() { if (!Ready && Instance == this) MakeReady(); }

        void OnDestroy()
        {
            if (Instance != this) return;
            if (Ready) GameEvents.onGUIApplicationLauncherDestroyed.Fire();
            Ready = false;
            Instance = null;
        }

        // Host-facing: marks the launcher ready and fires onGUIApplicationLauncherReady.
        public void MakeReady()
        {
            Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            GameObject go = new GameObject("ApplicationLauncherButton");
            go.transform.SetParent(transform, false);
            ApplicationLauncherButton button = go.AddComponent<ApplicationLauncherButton>();
            button.onTrue = onTrue; button.onFalse = onFalse; button.onHover = onHover; button.onHoverOut = onHoverOut;
            button.onEnable = onEnable; button.onDisable = onDisable; button.VisibleInScenes = visibleInScenes;
            button.texture = texture;
            Buttons.Add(button);
            onEnable?.Invoke();
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button)
        {
            if (button == null || !Buttons.Remove(button)) return;
            button.onDisable?.Invoke();
            Destroy(button.gameObject);
        }
    }

    public class ApplicationLauncherButton : MonoBehaviour
    {
        public Callback onTrue, onFalse, onHover, onHoverOut, onEnable, onDisable;
        public ApplicationLauncher.AppScenes VisibleInScenes;
        public Texture texture;
        // Host-facing: the toggle state.
        public bool IsOn { get; private set; }

        public void SetTrue(bool makeCall = true)
        {
            IsOn = true;
            if (makeCall) onTrue?.Invoke();
        }

        public void SetFalse(bool makeCall = true)
        {
            IsOn = false;
            if (makeCall) onFalse?.Invoke();
        }

        /// <summary>
        /// The texture is only stored in this stub; the game's button also shows it on its icon.
        /// </summary>
        public void SetTexture(Texture texture) { this.texture = texture; }

        // Host-facing: a click on the button.
        public void Toggle()
        {
            if (IsOn) SetFalse(true);
            else SetTrue(true);
        }
    }
}
