/*
 * Runs the flight-scene road editor: a draggable window for placing, selecting, moving, snapping
 * and deleting road pieces stored in the current save's road state, plus sign editing, earthworks
 * preview and apply, and concrete pier building. Start hooks game events, the launcher button and
 * Kerbal Konstructs click callbacks. Update resets all selection and preview state whenever the
 * save or its load generation changes, and it handles the Alt+H toggle. OnGUI draws three sidebar
 * tabs beside an inspector for the selected piece. World clicks go through OnClicked to either
 * Select or Snap. ClearPreview bumps a generation counter that cancels any running preview
 * coroutine, and Safe turns thrown exceptions into the status line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using KerbalKonstructs;
using KerbalKonstructs.Core;
using KSP.UI;
using KSP.UI.Screens;
using UnityEngine;
using Debug = UnityEngine.Debug;
namespace KerbinHighways
{
    /// <summary>
    /// The second attribute argument is false, so KSP creates a fresh editor each time a flight
    /// scene loads rather than keeping one instance for the whole session.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class RoadEditor : MonoBehaviour
    {
        /// <summary>
        /// Initial window position and size in screen pixels. OnGUI clamps it to the screen through
        /// EditorBrowser.Fit every frame, and dragging updates it through the blocker's Window
        /// call.
        /// </summary>
        Rect window = new Rect(25, 45, 940, 620);
        int browserTab;
        string librarySearch = "", objectSearch = "";
        bool chooseFamily, chooseShape;
        float sidebarWidth = 330, contentHeight = 440;
        /// <summary>
        /// Stops game input while the pointer is over the window. It is released on disable,
        /// destroy, UI hide and close, so a hidden window never keeps input locked.
        /// </summary>
        readonly GuiInputBlocker inputBlocker =
            new GuiInputBlocker(19760219, "KerbinHighwaysUI");
        string family = "D3M", shape = "Straight";
        string status = "Choose a road, then place it near your active vessel.";
        /// <summary>
        /// Step sizes are kept as raw text so the user can type freely. They are parsed with
        /// EditorSteps.TryParse only when the inspector draws.
        /// </summary>
        string moveStep = "1", rotateStep = "5";
        /// <summary>
        /// Holds snapshots of signDraft taken before each edit, including before each canvas drag.
        /// Select clears it, so undo never crosses from one piece to another.
        /// </summary>
        readonly Stack<RoadState> signUndo = new Stack<RoadState>();
        /// <summary>
        /// Text buffers for numeric sign fields, keyed by label plus element index. They let a
        /// half-typed value such as "1." survive between frames while its field has focus.
        /// </summary>
        readonly Dictionary<string, string> signInputs =
            new Dictionary<string, string>();
        /// <summary>
        /// overflow is filled by SignPainter.Compose. While it is non-empty, the Apply sign button
        /// is disabled and the message is shown.
        /// </summary>
        string overflow = "", placementStatus = "";
        /// <summary>
        /// Earthworks preview meshes built by DrawEarthPreview. They are disposed only by
        /// ClearPreview and are toggled inactive while the game UI is hidden.
        /// </summary>
        readonly List<GameObject> previewObjects = new List<GameObject>();
        /// <summary>
        /// The list that variantIndex indexes. RefreshChoices fills it, DrawLibrary replaces it
        /// with the filtered matches, and both Place and Apply library variant read it.
        /// </summary>
        List<RoadDefinition> choices = new List<RoadDefinition>();
        bool visible;
        bool waitingForTarget;
        Vector2 libraryScroll, objectsScroll, inspectorScroll, flagsScroll, terrainScroll;
        bool flagBrowser;
        /// <summary>
        /// sourceEnd indexes the selected piece's connectors. targetEnd 0 means the nearest
        /// compatible target connector; any other value is a one-based index into the target's
        /// connectors.
        /// </summary>
        int variantIndex, sourceEnd, targetEnd;
        StaticInstance selected;
        /// <summary>
        /// An editable copy of the selected piece's sign state. It is written back to the real
        /// state only by Apply sign text / image.
        /// </summary>
        RoadState signDraft;
        int signElement;
        bool dragSign;
        Texture2D preview;
        List<EarthSegment> earthPreview;
        /// <summary>
        /// Incremented by ClearPreview. A preview coroutine captures the value at start and stops
        /// as soon as it differs, so moving, reselecting or clearing cancels sampling in progress.
        /// </summary>
        int previewGeneration;
        /// <summary>
        /// Unscaled time after which the selection is next checked for existence, giving a check at
        /// most every 2 seconds.
        /// </summary>
        float nextRefresh;
        /// <summary>
        /// Starts at -1 with observedSave null, so the first non-null save seen by Update triggers
        /// a full reset.
        /// </summary>
        int observedLoadGeneration = -1;
        HighwaysSave observedSave;
        ApplicationLauncherButton launcherButton;
        Texture2D launcherIcon;
        bool uiHidden;
        bool autoCentreCamera = true;
        /// <summary>
        /// Non-null only while the Kerbal Konstructs camera controller is following cameraAnchor;
        /// it is cleared by ReleaseCamera.
        /// </summary>
        CameraController focusedCamera;
        /// <summary>
        /// An empty object parented to the selected piece at its focus point, used as the camera
        /// target.
        /// </summary>
        GameObject cameraAnchor;
        /// <summary>
        /// False when the F2 hide event has fired or the KSP master UI reports it is hidden. A
        /// missing UIMasterController counts as showing.
        /// </summary>
        bool UiShowing => !uiHidden && (UIMasterController.Instance == null
            || UIMasterController.Instance.IsUIShowing);

        public void Start()
        {
            // These subscriptions are removed in OnDestroy with the same delegates. The method
            // group conversions produce equal delegates, so Remove matches Add.
            GameEvents.onGUIApplicationLauncherReady.Add(AddLauncher);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveLauncher);
            GameEvents.onHideUI.Add(HideUI);
            GameEvents.onShowUI.Add(ShowUI);
            RoadModule.GeometryChanged += OnGeometryChanged;
            // The catalogue must be loaded before RefreshChoices below, because that method reads
            // Catalogue.Visible.
            Catalogue.Load();
            KerbalKonstructs.API.RegisterOnStaticClicked(OnClicked);
            RefreshChoices();
            // If the launcher is already ready, its ready event may have fired before this editor
            // existed. AddLauncher ignores a second call once a button exists.
            if (ApplicationLauncher.Ready) AddLauncher();
            Debug.Log("[KerbinHighways] Flight editor " +
                typeof(RoadEditor).Assembly.GetName().Version + " ready. Alt+H opens the road library.");
        }

        public void OnDestroy()
        {
            // The camera is released first so the Kerbal Konstructs controller and its input lock
            // are handed back before the anchor and other state are torn down.
            ReleaseCamera();
            // Tells the click routing that the construction window is closed, matching what
            // SetVisible(false) does.
            StaticClickRouting.ConstructionOpen = false;
            GameEvents.onGUIApplicationLauncherReady.Remove(AddLauncher);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveLauncher);
            GameEvents.onHideUI.Remove(HideUI);
            GameEvents.onShowUI.Remove(ShowUI);
            RemoveLauncher();
            RoadModule.GeometryChanged -= OnGeometryChanged;
            KerbalKonstructs.API.UnRegisterOnStaticClicked(OnClicked);
            inputBlocker.Release();
            ClearPreview();
            if (preview != null) Destroy(preview);
        }

        public void OnDisable()
        {
            inputBlocker.Release();
        }

        void AddLauncher()
        {
            // Guards against adding a second button when both Start and the ready event call this.
            if (launcherButton != null || ApplicationLauncher.Instance == null) return;
            launcherIcon = GameDatabase.Instance.GetTexture(
                "KerbinHighways/Assets/ToolbarIcon", false);
            launcherButton = ApplicationLauncher.Instance.AddModApplication(
                () => SetVisible(true),
                () => SetVisible(false),
                null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW,
                launcherIcon);
            // If the window was opened by Alt+H before the button existed, show the button as on.
            // Passing false changes its state without invoking the on-true callback again.
            if (visible) launcherButton.SetTrue(false);
        }

        void RemoveLauncher()
        {
            if (launcherButton != null && ApplicationLauncher.Instance != null)
                ApplicationLauncher.Instance.RemoveModApplication(launcherButton);
            launcherButton = null;
        }

        /// <summary>
        /// Central open and close path used by the launcher callbacks, Alt+H and the Close button.
        /// The launcher state is set with callbacks suppressed, so this method is never re-entered.
        /// </summary>
        void SetVisible(bool value)
        {
            if (!value) ReleaseCamera();
            visible = value;
            StaticClickRouting.ConstructionOpen = value;
            // Opening with auto-centre on and a piece still selected re-centres the camera.
            // Failures only go to the status line.
            if (value && autoCentreCamera && selected != null)
                Safe(FocusSelected);
            if (launcherButton != null)
            {
                if (value) launcherButton.SetTrue(false);
                else launcherButton.SetFalse(false);
            }
            // Closing drops the input block immediately rather than waiting for the next Update.
            if (!value) inputBlocker.Release();
        }

        void HideUI()
        {
            uiHidden = true;
            inputBlocker.Release();
            // Preview meshes are world objects, so they are hidden along with the GUI when the
            // player hides the UI.
            foreach (GameObject previewObject in previewObjects)
                if (previewObject != null) previewObject.SetActive(false);
        }

        void ShowUI()
        {
            uiHidden = false;
            foreach (GameObject previewObject in previewObjects)
                if (previewObject != null) previewObject.SetActive(true);
        }

        /// <summary>
        /// Raised by RoadModule with the uuid of a piece whose geometry changed. Only a change to
        /// the selected piece matters, because only it can have a preview.
        /// </summary>
        void OnGeometryChanged(string uuid)
        {
            if (selected == null || selected.UUID != uuid) return;
            // The status message is replaced only if a preview actually existed, so a piece that
            // was never previewed does not produce a spurious warning.
            bool hadPreview = earthPreview != null || previewObjects.Count > 0;
            ClearPreview();
            if (hadPreview)
                status = "Road geometry changed. Preview again before applying earthworks.";
        }

        public void Update()
        {
            HighwaysSave save = HighwaysSave.Current;
            // A different save object, or the same object reporting a new LoadGeneration after a
            // reload, invalidates every reference into the old road state. The selection, sign
            // draft, snapping mode, camera and textures are all dropped.
            if (save != observedSave || save != null && save.LoadGeneration != observedLoadGeneration)
            {
                ReleaseCamera();
                ClearPreview();
                selected = null;
                signDraft = null;
                waitingForTarget = false;
                if (preview != null) { Destroy(preview); preview = null; }
                // The auto-centre preference is stored per save. With no save it defaults to on.
                autoCentreCamera = save == null || save.AutoCentreCamera;
                observedSave = save;
                observedLoadGeneration = save != null ? save.LoadGeneration : -1;
            }
            // Alt+H toggles the window, but only while the game UI is visible, so the hotkey does
            // nothing with F2 active.
            if (UiShowing && Input.GetKeyDown(KeyCode.H) &&
                (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
                SetVisible(!visible);
            if (visible && Time.unscaledTime > nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 2f;
                // A selected static can be unloaded or removed by other code. Either a destroyed
                // game object or a failed UUID lookup clears the selection.
                if (selected != null && (selected.gameObject == null
                    || KerbalKonstructs.API.getStaticInstanceByUUID(selected.UUID) == null))
                    selected = null;
            }
            // The camera cannot follow a piece that no longer exists, so it is returned to the
            // vessel.
            if (focusedCamera != null && (selected == null || selected.gameObject == null))
                ReleaseCamera();
            // The blocker is active only in flight with the window open and the UI showing.
            // Otherwise this call lets it release input.
            inputBlocker.Update(window, HighLogic.LoadedSceneIsFlight && UiShowing && visible);
        }

        void OnClicked(StaticInstance instance)
        {
            // Clicks are ignored while the window is closed, the UI is hidden, or another GUI has
            // the pointer.
            if (!visible || !UiShowing || GuiInputBlocker.PointerBlocked) return;
            // Unity's mouse position has its origin at the bottom left and IMGUI at the top left.
            // Flipping y lets window.Contains reject clicks that landed on the window itself.
            Vector2 pointer = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (window.Contains(pointer)) return;
            Safe(() =>
            {
                // Statics that are not catalogue road pieces are never selected or used as snap
                // targets.
                if (Catalogue.Find(instance) == null) return;
                // While snapping, a click on a different piece completes the snap. A click on the
                // selected piece itself, or any click when not snapping, selects.
                if (waitingForTarget && selected != null && instance.UUID != selected.UUID)
                    Snap(instance);
                else
                    Select(instance);
            });
        }

        /// <summary>
        /// Resets all per-piece editing state before taking the new piece: sign undo, field
        /// buffers, the freeform element and drag, the snap ends and any preview.
        /// </summary>
        void Select(StaticInstance instance)
        {
            signUndo.Clear(); signInputs.Clear(); signElement = 0; dragSign = false;
            selected = instance; waitingForTarget = false; sourceEnd = targetEnd = 0;
            ClearPreview();
            RoadState state = HighwaysSave.State(instance);
            // The sign draft is a copy under the same UUID, so edits stay private to the editor
            // until applied. A piece with no saved state gets no draft.
            signDraft = state?.Copy(instance.UUID);
            // Only pieces with an editable sign get a painted preview texture, and the sign canvas
            // is drawn only when that texture exists.
            if (signDraft != null && Catalogue.ById[signDraft.Definition].HasEditableSign) PaintPreview();
            // The camera also follows the new selection if it was already focused, even with
            // auto-centre off.
            if (autoCentreCamera || focusedCamera != null)
                Safe(FocusSelected);
        }

        /// <summary>
        /// Throws rather than returning, so callers wrapped in Safe show the reason in the status
        /// line.
        /// </summary>
        void FocusSelected()
        {
            if (selected == null || selected.gameObject == null || FlightCamera.fetch == null)
                throw new InvalidOperationException("Select a loaded road in flight first.");
            // Reads the Kerbal Konstructs static field named camControl by reflection, covering
            // both public and non-public binding. A missing field or value leaves controller null.
            CameraController controller = typeof(KerbalKonstructs.KerbalKonstructs)
                .GetField("camControl", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                ?.GetValue(null) as CameraController;
            if (controller == null) throw new InvalidOperationException("KK camera controls are unavailable.");
            // One anchor object is reused for each selection and re-parented without keeping world
            // position, so localPosition below is in the piece's own space.
            if (cameraAnchor == null) cameraAnchor = new GameObject("KH selected-road camera centre");
            cameraAnchor.transform.SetParent(selected.gameObject.transform, false);
            RoadDefinition def = Catalogue.Find(selected);
            // Rail pieces use their defined focus point. Other pieces use the centreline point
            // halfway along, so a 100 m piece focuses at station 50. Zero-length pieces use their
            // origin.
            Vector3 localFocus = def.IsRail ? def.Focus :
                def.Length > 0d ? Earthworks.Centre(def, def.Length * 0.5) : Vector3.zero;
            // A kink fixer's geometry is deformed by its pitch and roll profile, so the focus
            // point is moved through the same deformation to sit on the visible surface.
            if (def.Shape == "KinkFixer")
                localFocus = KinkFixer.Profile(selected, def).Deform(localFocus);
            cameraAnchor.transform.localPosition = localFocus;
            // The controller is restarted only when it is inactive or is a different one.
            // Disabling first lets enable take the new anchor as its target.
            if (focusedCamera != controller || !controller.active)
            {
                if (controller.active) controller.disable();
                controller.enable(cameraAnchor);
            }
            focusedCamera = controller;
            status = "Camera centred on the selected piece. Use Return to vessel to resume the normal camera.";
        }

        void ReleaseCamera()
        {
            if (focusedCamera != null)
            {
                try { if (FlightCamera.fetch != null) focusedCamera.disable(); }
                catch (Exception ex)
                {
                    // A destroyed scene camera must still release KK's lock and
                    // return KSP to its normal active vessel camera.
                    Debug.LogWarning("[KerbinHighways] Camera release: " + ex.Message);
                    // Removes the control lock named KKCamControls directly, because the
                    // controller's own disable failed to do it.
                    InputLockManager.RemoveControlLock("KKCamControls");
                    if (FlightCamera.fetch != null && FlightGlobals.ActiveVessel != null)
                        FlightCamera.fetch.SetTargetVessel(FlightGlobals.ActiveVessel);
                }
                focusedCamera = null;
            }
            // The anchor is destroyed on every release, even when no camera was focused, so no
            // orphan object stays parented to a piece.
            if (cameraAnchor != null) Destroy(cameraAnchor);
            cameraAnchor = null;
        }

        /// <summary>
        /// Repairs family and shape so both exist among visible definitions, falling back to the
        /// first available family and then that family's first shape. It then rebuilds choices and
        /// clamps variantIndex, so 3 choices with index 5 gives 2, and 0 choices gives 0.
        /// </summary>
        void RefreshChoices()
        {
            if (!Catalogue.Visible.Any(d => d.Family == family))
                family = Catalogue.AvailableFamilies(Catalogue.Visible).FirstOrDefault();
            if (!Catalogue.Visible.Any(d => d.Family == family && d.Shape == shape))
                shape = Catalogue.Visible.FirstOrDefault(d => d.Family == family)?.Shape;
            choices = Catalogue.Visible.Where(d => d.Family == family && d.Shape == shape).ToList();
            variantIndex = Mathf.Clamp(variantIndex, 0, Math.Max(0, choices.Count - 1));
        }

        public void OnGUI()
        {
            if (!HighLogic.LoadedSceneIsFlight || !UiShowing || !visible) return;
            GUI.skin = HighLogic.Skin;
            // Keeps the window inside the current screen size every frame, which also handles
            // resolution changes.
            window = EditorBrowser.Fit(window, Screen.width, Screen.height);
            // The sidebar takes 43% of the window width, capped at 350 px. A 940 px window gives
            // 404.2, so 350; a 700 px window gives 301.
            sidebarWidth = Math.Min(350, window.width * 0.43f);
            // Leaves 125 px for the header and status line, with at least 180 px of content. A 620
            // px window gives 495.
            contentHeight = Math.Max(180, window.height - 125);
            window = inputBlocker.Window(window, DrawWindow, "Kerbin Highways · save-local road editor");
        }

        void DrawWindow(int id)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Alt+H to toggle", GUILayout.Width(140));
            GUILayout.FlexibleSpace();
            // Saving is disabled while there is no save state, while roads are restoring, or after
            // a restore error, because the road state would be incomplete.
            GUI.enabled = HighwaysSave.Current != null && !HighwaysSave.Current.IsRestoring
                && string.IsNullOrEmpty(HighwaysSave.Current.RestoreError);
            if (GUILayout.Button("Save game", GUILayout.Width(100))) Safe(() =>
            {
                // Writes the whole game to the persistent save in the current save folder,
                // overwriting it. Road state is included only through the save's own persistence.
                GamePersistence.SaveGame("persistent", HighLogic.SaveFolder, SaveMode.OVERWRITE);
                status = "Saved roads, signs and earthworks to this save.";
            });
            GUI.enabled = true;
            if (GUILayout.Button("Close", GUILayout.Width(70))) SetVisible(false);
            GUILayout.EndHorizontal();

            // Each early return still calls DragWindow, so the window can be moved while waiting,
            // restoring or showing an error.
            if (HighwaysSave.Current == null)
            {
                GUILayout.Label("Waiting for save-local road state…");
                GUI.DragWindow(); return;
            }
            if (HighwaysSave.Current.IsRestoring)
            {
                GUILayout.Label("Restoring this save's roads and earthworks…");
                GUI.DragWindow();
                return;
            }
            if (!string.IsNullOrEmpty(HighwaysSave.Current.RestoreError))
            {
                GUILayout.Label("Road restore failed: " + HighwaysSave.Current.RestoreError);
                // Restarts the save's restore. The IsRestoring branch above then takes over on the
                // following frames.
                if (GUILayout.Button("Retry road restore")) HighwaysSave.Current.BeginRestore();
                GUI.DragWindow();
                return;
            }

            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUI.skin.box, GUILayout.Width(sidebarWidth),
                GUILayout.Height(contentHeight));
            int tab = GUILayout.Toolbar(browserTab, new[] { "Library", "Placed", "Terrain" },
                GUILayout.Height(30));
            if (tab != browserTab)
            {
                // Clearing keyboard focus on a tab change stops a text field from the previous tab
                // from keeping focus and swallowing keys.
                browserTab = tab; GUI.FocusControl(null);
            }
            // While snapping from another tab, a shortcut switches to the placed-pieces list where
            // targets can be chosen.
            if (waitingForTarget && browserTab != 1 && GUILayout.Button("Choose snap target from placed pieces"))
                browserTab = 1;
            if (browserTab == 0) DrawLibrary();
            else if (browserTab == 1) DrawObjects();
            else DrawTerrainTools();
            GUILayout.EndVertical();
            // The inspector fills the remaining width, less 30 px of margins.
            GUILayout.BeginVertical(GUI.skin.box, GUILayout.Width(window.width - sidebarWidth - 30f),
                GUILayout.Height(contentHeight));
            GUILayout.Label(selected == null ? "Piece inspector" : "Selected piece", GUI.skin.box);
            inspectorScroll = GUILayout.BeginScrollView(inspectorScroll, false, true, GUILayout.Height(contentHeight - 40));
            DrawInspector();
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUIStyle wrap = new GUIStyle(GUI.skin.label) { wordWrap = true };
            // While earthworks are building, their progress replaces the editor's own status
            // message.
            GUILayout.Label(Earthworks.IsBuilding ? Earthworks.Status : status, wrap,
                GUILayout.Width(window.width - 24f), GUILayout.Height(40));
            // Dragging is limited to the 25 px title strip, so drags on the sign canvas are not
            // taken as window drags.
            GUI.DragWindow(new Rect(0, 0, window.width, 25));
        }

        static string Friendly(string value) { return EditorBrowser.Friendly(value); }

        void DrawLibrary()
        {
            // Families are listed from every catalogue entry, while shapes and choices elsewhere
            // use only visible entries. If the current family disappears, RefreshChoices repairs
            // it.
            string[] families = Catalogue.AvailableFamilies(Catalogue.All);
            if (families.Length == 0) { GUILayout.Label("No installed pieces are available."); return; }
            if (!families.Contains(family)) RefreshChoices();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Friendly(family) + " ▾", GUILayout.Height(30)))
            {
                chooseFamily = !chooseFamily; chooseShape = false; libraryScroll = Vector2.zero;
            }
            if (GUILayout.Button(Friendly(shape) + " ▾", GUILayout.Height(30)))
            {
                chooseShape = !chooseShape; chooseFamily = false; libraryScroll = Vector2.zero;
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", GUILayout.Width(48));
            string updatedSearch = GUILayout.TextField(librarySearch);
            // A new search resets the variant, scroll position and open pickers, because the
            // result list changes completely.
            if (updatedSearch != librarySearch)
            {
                librarySearch = updatedSearch; variantIndex = 0; libraryScroll = Vector2.zero;
                chooseFamily = chooseShape = false;
            }
            if (GUILayout.Button("Clear", GUILayout.Width(48)))
            {
                librarySearch = ""; variantIndex = 0;
            }
            GUILayout.EndHorizontal();
            GUIStyle option = new GUIStyle(GUI.skin.button) { wordWrap = true,
                alignment = TextAnchor.MiddleLeft, fixedHeight = 0 };
            bool searching = !string.IsNullOrWhiteSpace(librarySearch);
            // EditorBrowser.Filter produces the list shown. The label below says that, with search
            // text present, matches span all categories.
            List<RoadDefinition> matches = EditorBrowser.Filter(Catalogue.All, family, shape,
                librarySearch).ToList();
            GUILayout.Label(chooseFamily ? "Choose a category" : chooseShape ? "Choose a piece type"
                : searching ? matches.Count + " matches across all categories"
                : matches.Count + " variants");
            libraryScroll = GUILayout.BeginScrollView(libraryScroll, false, true, GUILayout.ExpandHeight(true));
            if (chooseFamily)
            {
                foreach (string f in families)
                    if (GUILayout.Button(Friendly(f), option, GUILayout.Height(34), GUILayout.Width(sidebarWidth - 36)))
                    {
                        // Choosing a family moves to its first visible shape and clears the
                        // search, so the list shows only that family and shape.
                        family = f; shape = Catalogue.Visible.First(d => d.Family == family).Shape;
                        variantIndex = 0; librarySearch = ""; chooseFamily = false; RefreshChoices();
                        libraryScroll = Vector2.zero;
                    }
            }
            else if (chooseShape)
            {
                foreach (string s in Catalogue.Visible.Where(d => d.Family == family)
                    .Select(d => d.Shape).Distinct())
                    if (GUILayout.Button(Friendly(s), option, GUILayout.Height(38), GUILayout.Width(sidebarWidth - 36)))
                    {
                        shape = s; variantIndex = 0; librarySearch = ""; chooseShape = false; RefreshChoices();
                        libraryScroll = Vector2.zero;
                    }
            }
            else
            {
                // The filtered matches become choices, so Place and Apply library variant act on
                // exactly the highlighted row even during a search.
                choices = matches;
                variantIndex = Mathf.Clamp(variantIndex, 0, Math.Max(0, choices.Count - 1));
                for (int i = 0; i < choices.Count; i++)
                {
                    RoadDefinition d = choices[i];
                    string label = (searching ? Friendly(d.Family) + " / " + Friendly(d.Shape) + "\n" : "")
                        + d.SelectionLabel;
                    // Toggle returns true for the highlighted row every frame, so assigning
                    // variantIndex there leaves it unchanged unless another row is clicked.
                    if (GUILayout.Toggle(variantIndex == i, label, option,
                        GUILayout.MinHeight(searching ? 48 : 36), GUILayout.Width(sidebarWidth - 36))) variantIndex = i;
                }
                if (choices.Count == 0)
                    GUILayout.Label("No matching pieces. Try a shorter search or Clear.",
                        GUILayout.Width(sidebarWidth - 36));
            }
            GUILayout.EndScrollView();
            // Placement is enabled only with a real list showing, at least one variant, an active
            // vessel, and the vessel's main body named Kerbin.
            GUI.enabled = !chooseFamily && !chooseShape && choices.Count > 0
                && FlightGlobals.ActiveVessel != null && FlightGlobals.currentMainBody.bodyName == "Kerbin";
            // The message is stored before rethrowing, so Safe also logs the exception and shows
            // its base message in the status line.
            if (GUILayout.Button("Place selected piece", GUILayout.Height(34))) Safe(() =>
            {
                placementStatus = "";
                try
                {
                    Place(choices[variantIndex]);
                    placementStatus = "Placed " + choices[variantIndex].Label + ".";
                }
                catch (Exception ex)
                {
                    placementStatus = "Placement failed: " + ex.GetBaseException().Message;
                    throw;
                }
            });
            GUI.enabled = true;
            // Place offsets the new piece 20 m in latitude from the vessel.
            GUILayout.Label("Places 20 m north of your vessel.", GUILayout.Width(sidebarWidth - 24));
        }

        void DrawObjects()
        {
            // This tab lists only pieces that are both in the save's road state and currently
            // loaded as Kerbal Konstructs statics.
            GUILayout.Label(waitingForTarget ? "Select a target to complete the snap" :
                "Click a piece here or in the world to edit it.", GUILayout.Width(sidebarWidth - 24));
            GUILayout.BeginHorizontal(); GUILayout.Label("Search", GUILayout.Width(48));
            objectSearch = GUILayout.TextField(objectSearch);
            if (GUILayout.Button("Clear", GUILayout.Width(48))) objectSearch = "";
            GUILayout.EndHorizontal();
            if (waitingForTarget && GUILayout.Button("Cancel snapping")) waitingForTarget = false;
            objectsScroll = GUILayout.BeginScrollView(objectsScroll, false, true, GUILayout.ExpandHeight(true));
            int shown = 0;
            // ToArray iterates over a snapshot, so a click handler that changes the roads
            // dictionary cannot break the loop.
            foreach (RoadState state in HighwaysSave.Current.Roads.Values.ToArray())
            {
                StaticInstance instance = KerbalKonstructs.API.getStaticInstanceByUUID(state.Uuid);
                RoadDefinition def;
                // Entries are skipped when their static is not loaded, their definition is not in
                // the catalogue, or they do not match the search, so the count shows only listed
                // pieces.
                if (instance == null || !Catalogue.ById.TryGetValue(state.Definition, out def) ||
                    !EditorBrowser.Matches(def, objectSearch)) continue;
                shown++;
                // The selected piece's toggle returns true every frame, so the checks below
                // exclude it. Otherwise Select would run on every repaint and wipe the undo
                // history.
                if (GUILayout.Toggle(instance == selected, def.Label, new GUIStyle(GUI.skin.button)
                    { wordWrap = true, alignment = TextAnchor.MiddleLeft }, GUILayout.MinHeight(40),
                    GUILayout.Width(sidebarWidth - 36)))
                {
                    if (waitingForTarget && selected != instance) Safe(() => Snap(instance));
                    else if (selected != instance) Select(instance);
                }
            }
            if (shown == 0) GUILayout.Label("No loaded pieces match.");
            GUILayout.EndScrollView();
            GUILayout.Label(shown + " loaded pieces");
        }

        void DrawTerrainTools()
        {
            terrainScroll = GUILayout.BeginScrollView(terrainScroll, false, true,
                GUILayout.ExpandHeight(true));
            GUILayout.Label("Terrain and diagnostics", GUI.skin.box);
            // The startup status is shown only while RoadStartupSafety reports waiting, and the
            // user can dismiss it.
            if (RoadStartupSafety.Waiting)
            {
                GUILayout.Label(RoadStartupSafety.Status, new GUIStyle(GUI.skin.label)
                    { wordWrap = true });
                if (GUILayout.Button("Dismiss startup status")) RoadStartupSafety.Release();
            }
            GUILayout.Label(string.IsNullOrEmpty(Earthworks.Status)
                ? "No terrain updates pending." : Earthworks.Status,
                new GUIStyle(GUI.skin.label) { wordWrap = true }, GUILayout.Width(sidebarWidth - 36));
            // The retry button appears only after an earthworks error and when no build is
            // running.
            if (!Earthworks.IsBuilding && !string.IsNullOrEmpty(Earthworks.Error)
                && GUILayout.Button("Retry applied earthworks", GUILayout.Height(34)))
                Safe(() => Earthworks.Rebuild(true, false));

            GUILayout.Space(12);
            // Toggle returns the displayed value, so SetHighlight is called only on the frame the
            // user changes it.
            bool highlight = GUILayout.Toggle(Earthworks.HighlightFill,
                "Highlight fill meshes (diagnostic)");
            if (highlight != Earthworks.HighlightFill) Safe(() => Earthworks.SetHighlight(highlight));

            GUILayout.Space(12);
            GUILayout.Label("Remove generated terrain and rebuild every terrain-capable piece " +
                "from scratch, including unapplied pieces. Large networks can take a while.",
                new GUIStyle(GUI.skin.label) { wordWrap = true }, GUILayout.Width(sidebarWidth - 36));
            // A full redo is disabled during a build so two rebuilds cannot overlap.
            GUI.enabled = !Earthworks.IsBuilding;
            if (GUILayout.Button("Redo all terrain", GUILayout.Height(36)))
                Safe(() => { ClearPreview(); status = Earthworks.RedoAll(); });
            GUILayout.Label("(Dangerous) Clears generated fills, cuttings and caches first. " +
                "Vehicles may fall while surfaces are absent. Save first.",
                new GUIStyle(GUI.skin.label) { wordWrap = true,
                    normal = { textColor = new Color(1f, 0.4f, 0.2f) } },
                GUILayout.Width(sidebarWidth - 36));
            GUI.enabled = true;
            GUILayout.EndScrollView();
        }

        void Place(RoadDefinition def)
        {
            Vessel v = FlightGlobals.ActiveVessel;
            // Converts 20 m into a latitude offset: 20 / radius radians, then into degrees. On
            // Kerbin's 600 km radius this is about 0.00191°.
            double lat = v.latitude + 20d / v.mainBody.Radius * 180d / Math.PI;
            StaticInstance instance = KKAdapter.Place(def, lat, v.longitude, 0.2f, 90);
            // Selecting before building piers means the inspector, camera and sign draft follow
            // the new piece even if pier building later throws.
            Select(instance);
            // Keep placement independent of the nearby-terrain preview. The
            // deterministic pier helper gives a visible result immediately and
            // can be used again later for an explicit terrain-fitting redo.
            if (def.Elevated) BuildPiers(instance, def);
            status = "Placed " + def.Label + ". It belongs only to this save.";
        }

        void DrawInspector()
        {
            if (selected == null)
            {
                GUILayout.Space(24); GUILayout.Label("Choose a piece to get started");
                GUILayout.Label("Library: choose a category and type, or search all installed pieces.\n\n" +
                    "Placed: select an existing piece to move, snap or edit. You can also click it in the world.\n\n" +
                    "Terrain: rebuild applied earthworks and access diagnostics.",
                    new GUIStyle(GUI.skin.label) { wordWrap = true });
                return;
            }
            // State comes from the save by piece, and the definition from its stored id. Without
            // either there is nothing to inspect.
            RoadState state = HighwaysSave.State(selected);
            RoadDefinition def;
            if (state == null || !Catalogue.ById.TryGetValue(state.Definition, out def)) return;
            if (def.Shape == "KinkFixer")
            {
                // Kink fixers are looked up again through Catalogue.Find before building the
                // profile that gives pitch and roll in radians, converted here to degrees with two
                // decimals.
                def = Catalogue.Find(selected);
                KinkProfile profile = KinkFixer.Profile(selected, def);
                GUILayout.Label("Kink fixer: pitch " + (profile.Pitch * 180 / Math.PI).ToString("F2") +
                    " degrees, roll " + (profile.Roll * 180 / Math.PI).ToString("F2") +
                    " degrees -> level exit. Heading retained.");
                GUILayout.Label("Snap Start to the incoming road. Snap the next road to End. " +
                    "Earthworks follow the banked surface.");
            }
            GUILayout.Label(def.Label);
            GUILayout.BeginHorizontal();
            // The setting is copied into the save so it survives reloads, and Update reads it back
            // on the next save change. Turning it on centres immediately; turning it off returns
            // the camera.
            bool autoCentre = GUILayout.Toggle(autoCentreCamera,
                "Auto-centre camera");
            if (autoCentre != autoCentreCamera)
            {
                autoCentreCamera = autoCentre;
                if (HighwaysSave.Current != null) HighwaysSave.Current.AutoCentreCamera = autoCentre;
                if (autoCentre) Safe(FocusSelected);
                else ReleaseCamera();
            }
            if (!autoCentreCamera && GUILayout.Button("Centre camera")) Safe(FocusSelected);
            if (focusedCamera != null && GUILayout.Button("Return to vessel")) ReleaseCamera();
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(RoadCollision.Status))
                GUILayout.Label("Collision: " + RoadCollision.Status);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Apply library variant")) Safe(() =>
            {
                // Requires a real variant list from the library tab. The variant must share this
                // piece's family and shape, and for rail pieces also its model.
                if (choices.Count == 0 || chooseFamily || chooseShape)
                    throw new InvalidOperationException("Choose a library variant first.");
                RoadDefinition source = choices[variantIndex];
                if (source.Family != def.Family || source.Shape != def.Shape)
                    throw new InvalidOperationException("Choose a variant of this road family and shape. " +
                        "Different road types need a new piece.");
                if (def.IsRail && source.Model != def.Model)
                    throw new InvalidOperationException("Choose a variant of this CXK model, or place the " +
                        "other piece separately.");
                // Swapping the model changes connector geometry, so every stored connection is
                // broken and the piece is marked for earthwork recalculation.
                KKAdapter.SetVariant(selected, source);
                HighwaysSave.Disconnect(selected.UUID);
                state.Definition = source.Id; state.Dirty = true; ClearPreview();
                // Elevated variants get new piers at once, because BuildPiers replaces any
                // existing pier set.
                if (source.Elevated) BuildPiers(selected, source);
                if (source.HasEditableSign)
                {
                    // Sign variants default their board to Portrait when none is defined. Select
                    // is called again to rebuild the sign draft and preview from the updated
                    // state.
                    state.SignBoard = source.SignBoard ?? "Portrait";
                    Select(selected);
                }
                status = "Variant changed; the starting connection stayed fixed. Recalculate applied earthworks.";
            });
            if (GUILayout.Button("Duplicate")) Safe(() => Duplicate(state, def));
            if (GUILayout.Button("Delete")) Safe(() =>
            {
                // The camera anchor is a child of this piece, so the camera is released before the
                // static is removed.
                ReleaseCamera();
                string removed = selected.UUID;
                KerbalKonstructs.API.RemoveStatic(removed);
                // Removes the piece's entry from the save's road dictionary through RoadRegistry,
                // after the static itself is removed.
                RoadRegistry.Remove(HighwaysSave.Current.Roads, removed);
                selected = null; ClearPreview();
                // Rebuilds earthworks so this piece's applied segments disappear from the terrain.
                Earthworks.Rebuild(false, false);
                status = "Removed the piece and its earthworks from this save.";
            });
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Move (m)", GUILayout.Width(65)); moveStep = GUILayout.TextField(moveStep, GUILayout.Width(90));
            GUILayout.Label("Rotate (°)", GUILayout.Width(70)); rotateStep = GUILayout.TextField(rotateStep, GUILayout.Width(90));
            GUILayout.EndHorizontal();
            // Step limits are 100000 m for moves and 180° for rotation. Invalid text disables only
            // the matching row of buttons.
            bool validMove = EditorSteps.TryParse(moveStep, 100000, out double moveAmount);
            bool validYaw = EditorSteps.TryParse(rotateStep, 180, out double yawAmount);
            if (!validMove || !validYaw) GUILayout.Label("Enter a positive movement up to 100000 m and rotation up to 180°. Decimals are allowed.");
            GUI.enabled = validMove;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("←")) Move(-(float)moveAmount, 0, 0, 0);
            if (GUILayout.Button("→")) Move((float)moveAmount, 0, 0, 0);
            if (GUILayout.Button("Forward")) Move(0, (float)moveAmount, 0, 0);
            if (GUILayout.Button("Back")) Move(0, -(float)moveAmount, 0, 0);
            if (GUILayout.Button("Up")) Move(0, 0, (float)moveAmount, 0);
            if (GUILayout.Button("Down")) Move(0, 0, -(float)moveAmount, 0);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal(); GUI.enabled = validYaw;
            if (GUILayout.Button("Rotate −" + rotateStep + "°")) Move(0, 0, 0, -(float)yawAmount);
            if (GUILayout.Button("Rotate +" + rotateStep + "°")) Move(0, 0, 0, (float)yawAmount);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (def.Connectors.Count > 0)
            {
                GUILayout.Label("Source connection");
                // Clamps the stored end, because a previously selected piece may have had more
                // connectors than this one.
                sourceEnd = GUILayout.SelectionGrid(Mathf.Clamp(sourceEnd, 0, def.Connectors.Count - 1),
                    def.Connectors.Select(c => c.Name).ToArray(), 3);
                // Rail pieces offer Nearest plus Target 1 to 8, and roads offer Nearest plus four.
                // Either way, index 0 means nearest and index n picks target connector n − 1 in
                // Snap.
                string[] targets = def.IsRail ? new[] { "Nearest target" }.Concat(
                    Enumerable.Range(1, 8).Select(i => "Target " + i)).ToArray() :
                    new[] { "Nearest target", "First target", "Second target", "Third target", "Fourth target" };
                targetEnd = GUILayout.SelectionGrid(Mathf.Clamp(targetEnd, 0, targets.Length - 1), targets, 3);
                // Entering snap mode jumps to the placed list with the search and scroll reset, so
                // every loaded target is visible.
                if (GUILayout.Button(waitingForTarget ? "Cancel snapping" : "Snap this end to another piece…"))
                {
                    waitingForTarget = !waitingForTarget;
                    if (waitingForTarget) { browserTab = 1; objectSearch = ""; objectsScroll = Vector2.zero; }
                }
            }
            // Rail pieces rely on their own colliders and supports, so none of the sign, pier or
            // earthworks controls below apply to them.
            if (def.IsRail)
            {
                GUILayout.Label("CXK track: snap matching Railway or Subway connections. " +
                    "Original switch controls remain clickable.");
                GUILayout.Label("Uses CXK's own colliders, foundations and supports.");
                return;
            }
            if (def.HasEditableSign)
            {
                DrawSign(state);
                // Services pieces with a sign continue on to the foundation and earthworks
                // controls. Other sign pieces stop here.
                if (def.Family != "Services") return;
            }
            if (def.Family == "Services")
                GUILayout.Label("Grey concrete foundations and cuttings follow this module's paving footprint.");
            if (def.Family == "Furniture")
            {
                if (def.Shape == "Lamp")
                {
                    GUILayout.Label("Night lighting");
                    // Lamps store their lighting mode directly on the saved state, without the
                    // sign draft or undo.
                    Choice(ref state.Lighting, "Auto", "On", "Off");
                }
                return;
            }
            if (def.Elevated)
            {
                if (GUILayout.Button("Rebuild concrete piers to terrain"))
                    Safe(() => BuildPiers(selected, def));
                GUILayout.Label(def.Shape == "Bridge" ?
                    "Bridge decks preserve terrain below them. Use grade pieces at approaches." :
                    "Junction decks use cutting clearance; open space below stays unfilled.");
                // Bridges stop here, so they never get earthworks controls and the terrain below
                // them stays untouched.
                if (def.Shape == "Bridge") return;
            }
            if (Earthworks.CanApply(def))
            {
                GUILayout.Label("Earthworks: " + state.Applied.Count + " applied segments" +
                    (state.Dirty ? " · needs recalculation" : ""));
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Preview"))
                {
                    Safe(() =>
                    {
                        ClearPreview();
                        List<EarthSegment> calculated = Earthworks.Preview(selected, def);
                        if (calculated.Count == 0) { status = "This piece has no ground footprint."; return; }
                        // The coroutine receives the generation current after ClearPreview, so a
                        // later clear or reselection stops it.
                        StartCoroutine(DrawEarthPreview(calculated, previewGeneration));
                    });
                }
                GUI.enabled = !Earthworks.IsBuilding;
                if (GUILayout.Button("Apply / recalculate"))
                {
                    Safe(() =>
                    {
                        // Reuses a finished preview's segments when one exists, so the applied
                        // result matches what was shown. Otherwise the segments are computed
                        // fresh.
                        List<EarthSegment> segments = earthPreview ?? Earthworks.Preview(selected, def);
                        if (segments.Count == 0) throw new InvalidOperationException("This piece has no ground footprint.");
                        // Applying replaces the piece's segment list outright and clears the dirty
                        // flag before rebuilding the terrain.
                        state.Applied.Clear(); state.Applied.AddRange(segments);
                        state.Dirty = false; ClearPreview(); Earthworks.Rebuild(false, false);
                        status = def.Family == "Services" ? "Building grey concrete foundations and refreshing Services cuttings." :
                        "Building closed fill 250 m below the road and refreshing KK cuttings.";
                    });
                }
                GUI.enabled = true;
                if (GUILayout.Button("Remove"))
                {
                    Safe(() =>
                    {
                        // Emptying the list and rebuilding removes this piece's earthworks while
                        // leaving the piece itself in place.
                        state.Applied.Clear(); state.Dirty = false; ClearPreview(); Earthworks.Rebuild(false, false);
                        status = "Removed this piece's earthworks.";
                    });
                }
                GUILayout.EndHorizontal();
            }
        }

        void Move(float right, float forward, float up, float yaw)
        {
            Safe(() =>
            {
                // Offsets are along the piece's own axes, so Move(5, 0, 0, 0) moves 5 m along its
                // local right, and yaw turns about its local up axis.
                var tr = selected.gameObject.transform;
                // Once a piece is moved or rotated, it is no longer the same
                // joined module. Breaking the stored bidirectional links avoids
                // later selections appearing connected to stale geometry.
                HighwaysSave.Disconnect(selected.UUID);
                tr.position += tr.right * right + tr.forward * forward + tr.up * up;
                if (yaw != 0) tr.Rotate(Vector3.up, yaw, Space.Self);
                // Pushes the changed transform back to the Kerbal Konstructs instance.
                selected.Update();
                RoadState state = HighwaysSave.State(selected);
                // Moved geometry no longer matches the applied earthworks, so they are flagged for
                // recalculation and any preview is dropped.
                if (state != null) state.Dirty = true;
                ClearPreview();
            });
        }

        void Duplicate(RoadState state, RoadDefinition def)
        {
            StaticInstance original = selected;
            var source = original.gameObject.transform;
            // The copy is first placed at the original's reference coordinates, then moved to 8 m
            // along the original's right axis with the same rotation.
            StaticInstance created = KKAdapter.Place(def, original.RefLatitude,
                original.RefLongitude, 0.2f, 0);
            created.gameObject.transform.SetPositionAndRotation(source.position + source.right * 8,
                source.rotation);
            created.Update();
            // The new piece gets its own copy of the state under its new UUID, so sign text and
            // settings can be edited independently.
            HighwaysSave.Current.Roads[created.UUID] = state.Copy(created.UUID);
            // Each RoadModule on the copy is told to update so it picks up the copied state.
            foreach (RoadModule module in created.gameObject.GetComponentsInChildren<RoadModule>(true))
                module.StaticObjectUpdate();
            Select(created);
            status = "Duplicated piece. Text and settings can now be edited independently.";
        }

        void Snap(StaticInstance target)
        {
            // Both pieces must be catalogue definitions with at least one connector each.
            RoadDefinition source = Catalogue.Find(selected), targetDef = Catalogue.Find(target);
            if (source == null || targetDef == null || source.Connectors.Count == 0 || targetDef.Connectors.Count == 0)
                throw new InvalidOperationException("Both pieces need compatible road connections.");
            // A stale sourceEnd is clamped, so it always names one of this piece's connectors.
            Connector mine = source.Connectors[Mathf.Clamp(sourceEnd, 0, source.Connectors.Count - 1)];
            if (source.Shape == "KinkFixer" && mine.Name != "Start")
                throw new InvalidOperationException("Snap the kink fixer's Start to the incoming road, " +
                    "then attach the next road to its level End.");
            // Compatible target connectors share the profile and a half-width within 0.02.
            Connector[] candidates = targetDef.Connectors.Where(
                c => c.Profile == mine.Profile && Math.Abs(c.HalfWidth - mine.HalfWidth) < .02).ToArray();
            if (candidates.Length == 0) throw new InvalidOperationException(
                "No matching target connection. Use a transition piece.");
            Vector3 sourcePoint = selected.gameObject.transform.TransformPoint(mine.Position);
            // With targetEnd 0, the compatible connector nearest in world space to the source
            // point is chosen. Otherwise targetEnd 3, for example, picks connector index 2 from
            // all target connectors, which is why compatibility is checked again below.
            Connector theirs = targetEnd == 0
                ? candidates.OrderBy(c => (target.gameObject.transform.TransformPoint(c.Position) - sourcePoint).sqrMagnitude).First()
                : targetDef.Connectors[Mathf.Clamp(targetEnd - 1, 0, targetDef.Connectors.Count - 1)];
            if (mine.Profile != theirs.Profile || Math.Abs(mine.HalfWidth - theirs.HalfWidth) > .02)
                throw new InvalidOperationException("Connection widths do not match. Use a road transition piece.");
            // Keep the moved module in the target's representation. Snapping a
            // mountain pivot to KSC's origin and then back would change world
            // precision and invalidate visible/terrain bounds.
            PrecisionSnap.Apply(selected, source, mine, target, targetDef, theirs);
            // All of the moved piece's links are dropped because its position changes. The two
            // chosen ends are also cleared, so neither keeps a link to a third piece.
            HighwaysSave.Disconnect(selected.UUID);
            HighwaysSave.DisconnectEnd(selected.UUID, mine.Name);
            HighwaysSave.DisconnectEnd(target.UUID, theirs.Name);
            // The new link is stored on both pieces as "uuid:connector", each pointing at the
            // other's end.
            HighwaysSave.State(selected).Connections[mine.Name] = target.UUID + ":" + theirs.Name;
            HighwaysSave.State(target).Connections[theirs.Name] = selected.UUID + ":" + mine.Name;
            HighwaysSave.State(selected).Dirty = true;
            ClearPreview(); waitingForTarget = false;
            // Snapping moves geometry, so collisions are refreshed and the moved piece's
            // earthworks are marked dirty.
            RoadCollision.RequestRefresh();
            status = "Snapped " + mine.Name + " to " + theirs.Name +
                " in a shared precision frame. Recalculate earthworks if needed.";
        }

        void DrawSign(RoadState state)
        {
            // A draft is created lazily if Select did not make one, for example after Apply
            // library variant.
            if (signDraft == null) signDraft = state.Copy(state.Uuid);
            // A snapshot is taken every frame, but it is pushed onto the undo stack only if a
            // control below reports a change.
            RoadState before = signDraft.Copy(signDraft.Uuid);
            bool changed = false;
            bool useFlag = GUILayout.Toggle(signDraft.FlagMode, "Use a flag image instead of editable text");
            if (useFlag != signDraft.FlagMode) { signDraft.FlagMode = useFlag; changed = true; }
            changed |= Choice(ref signDraft.Background, "Blue", "Green", "White", "Black");
            if (useFlag)
            {
                GUILayout.Label("Flag texture URL (GameData-relative, without extension)");
                string flag = GUILayout.TextField(signDraft.Flag ?? "");
                if (flag != signDraft.Flag) { signDraft.Flag = flag; changed = true; }
                if (GUILayout.Button(flagBrowser ? "Close flag picker" : "Choose an installed flag…")) flagBrowser = !flagBrowser;
                if (flagBrowser)
                {
                    flagsScroll = GUILayout.BeginScrollView(flagsScroll, GUILayout.Height(130));
                    foreach (var texture in GameDatabase.Instance.databaseTexture.Where(
                        t => t.name.IndexOf("/Flags/", StringComparison.OrdinalIgnoreCase) >= 0))
                        if (GUILayout.Button(texture.name.Substring(texture.name.LastIndexOf('/') + 1)))
                        { signDraft.Flag = texture.name; changed = true; flagBrowser = false; }
                    GUILayout.EndScrollView();
                }
            }
            else
            {
                string[] layouts = SignDesign.Layouts(signDraft.SignKind);
                // A layout not present in the current sign kind's list shows as the first one,
                // since IndexOf returns −1.
                int layoutIndex = Math.Max(0, Array.IndexOf(layouts, signDraft.Layout));
                int picked = GUILayout.SelectionGrid(layoutIndex, layouts, 2,
                    new GUIStyle(GUI.skin.button) { wordWrap = true });
                if (picked != layoutIndex)
                {
                    // A new layout resets its fields to defaults, then the Countdown and Motorway
                    // restrictions layouts apply their own extra defaults.
                    signDraft.Layout = layouts[picked]; SignExpansion.Defaults(signDraft);
                    if (signDraft.Layout == "Countdown") signDraft.SignValue = "3";
                    if (signDraft.Layout == "Motorway restrictions")
                        SignDesign.MotorwayRestrictions(signDraft);
                    changed = true;
                }
                bool fork = signDraft.Layout == "Fork";
                // Freeform layouts are edited element by element. The other branches map each
                // preset layout to the text fields it uses.
                if (signDraft.Layout == "Freeform") changed |= DrawFreeform();
                else if (SignExpansion.IsInformation(signDraft.SignKind))
                {
                    changed |= TextField("Heading (up to two short lines)", ref signDraft.Destinations, true);
                    changed |= TextField("Distance / secondary text", ref signDraft.Distance);
                    changed |= TextField("Bottom line", ref signDraft.Supplement);
                    if (signDraft.Layout.StartsWith("Services") || signDraft.Layout == "Next services distance"
                        || signDraft.Layout == "Combined services")
                        changed |= TextField("Facilities, separated by commas", ref signDraft.Facilities);
                    if (GUILayout.Button("Copy this preset into a freeform layout"))
                    { Safe(() => { SignDesign.MakeFreeform(signDraft); signElement = 0; changed = true; }); }
                }
                else if (signDraft.Layout == "Motorway restrictions")
                {
                    changed |= TextField("Heading", ref signDraft.Junction);
                    changed |= TextField("Prefix (for example NO)", ref signDraft.Supplement);
                    changed |= TextField("Restrictions (up to 10 lines)", ref signDraft.Destinations, true);
                    if (GUILayout.Button("Copy this preset into a freeform layout"))
                    { Safe(() => { SignDesign.MakeFreeform(signDraft); signElement = 0; changed = true; }); }
                }
                else if (signDraft.Layout == "Motorway route")
                {
                    changed |= TextField("Route text", ref signDraft.Route);
                    if (GUILayout.Button("Copy this preset into a freeform layout"))
                    { Safe(() => { SignDesign.MakeFreeform(signDraft); signElement = 0; changed = true; }); }
                }
                else if (SignDesign.Legacy.Contains(signDraft.Layout)
                    || signDraft.Layout == "Roundabout diagram" || signDraft.Layout == "Destination list"
                    || SignDesign.Direction.Contains(signDraft.Layout))
                {
                    changed |= TextField(fork ? "Left fork destinations" :
                        (signDraft.Layout == "Roundabout diagram" ? "Ahead destinations" :
                        "Destinations / road name"), ref signDraft.Destinations, true);
                    changed |= TextField(fork ? "Left fork route" :
                        (signDraft.Layout == "Roundabout diagram" ? "Ahead route" : "Route"), ref signDraft.Route);
                    if (signDraft.Layout == "Fork" || signDraft.Layout == "Left exit"
                        || signDraft.Layout == "Right exit" || signDraft.Layout == "Roundabout diagram")
                    {
                        changed |= TextField(fork ? "Right fork destinations" : "Exit / left destinations",
                            ref signDraft.Exit, true);
                        changed |= TextField(fork ? "Right fork route" : "Exit / left route", ref signDraft.ExitRoute);
                    }
                    if (signDraft.Layout == "Roundabout diagram")
                    {
                        changed |= TextField("Right destinations", ref signDraft.RightDestinations, true);
                        changed |= TextField("Right route", ref signDraft.RightRoute);
                    }
                    if (signDraft.Layout == "Confirmation" || signDraft.Layout == "Destination list")
                        changed |= TextField("Distances (one per destination line)", ref signDraft.Distance, true);
                    if (signDraft.Layout == "Destination list") GUILayout.Label(
                        "Up to 12 destination lines at the fixed letter size.");
                    if (signDraft.Layout == "Exit board" || signDraft.Layout == "Junction plate")
                        changed |= TextField("Junction number", ref signDraft.Junction);
                    if (signDraft.Layout == "Countdown")
                    {
                        changed |= TextField("Countdown bars (1, 2 or 3)", ref signDraft.SignValue);
                        changed |= TextField("Distance label (optional)", ref signDraft.Supplement);
                    }
                    if (GUILayout.Button("Clear sign text"))
                    { signDraft.RightDestinations = signDraft.RightRoute = signDraft.Destinations = signDraft.Route = signDraft.Exit = signDraft.ExitRoute = signDraft.Distance = signDraft.Junction = ""; changed = true; }
                    if (GUILayout.Button("Copy this preset into a freeform layout"))
                    { Safe(() => { SignDesign.MakeFreeform(signDraft); signElement = 0; changed = true; }); }
                }
                else
                {
                    // A value field is shown for Speed limit, Steep hill, and any layout ending in
                    // "limit" except End limit.
                    if ((signDraft.Layout == "Speed limit" || (signDraft.Layout.EndsWith("limit") && signDraft.Layout != "End limit") || signDraft.Layout == "Steep hill"))
                        changed |= TextField(signDraft.Layout == "Steep hill" ? "Gradient (%)" :
                            "Value (include units for restrictions)", ref signDraft.SignValue);
                    changed |= TextField("Supplementary plate (up to two short lines)", ref signDraft.Supplement, true);
                }
            }
            // Lighting on a sign is edited in the draft, so it is undone and applied together with
            // the text.
            changed |= Choice(ref signDraft.Lighting, "Auto", "On", "Off");
            // Form edits push the pre-edit snapshot and repaint. Canvas drags push their own
            // snapshot at mouse-down, so they are not pushed again here.
            if (changed) { signUndo.Push(before); Safe(PaintPreview); }
            changed = DrawSignCanvas();
            if (changed) Safe(PaintPreview);
            GUILayout.BeginHorizontal();
            GUI.enabled = signUndo.Count > 0;
            // Buffers are cleared after undo so numeric fields reload from the restored draft
            // instead of showing stale text.
            if (GUILayout.Button("Undo edit")) { signDraft = signUndo.Pop(); signInputs.Clear(); Safe(PaintPreview); }
            GUI.enabled = true;
            // Reset is itself undoable: the current draft is pushed before it is replaced by a
            // copy of the applied state.
            if (GUILayout.Button("Reset to applied sign")) { signUndo.Push(signDraft.Copy(signDraft.Uuid)); signDraft = state.Copy(state.Uuid); signInputs.Clear(); Safe(PaintPreview); }
            GUILayout.EndHorizontal();
            if (!string.IsNullOrEmpty(overflow)) GUILayout.Label(overflow);
            // Apply is disabled while the composed sign reports overflow.
            GUI.enabled = string.IsNullOrEmpty(overflow);
            if (GUILayout.Button("Apply sign text / image")) Safe(() =>
            {
                // The draft's appearance is copied into the saved state, and every RoadModule
                // under the piece repaints from that state.
                signDraft.CopyAppearanceTo(state);
                foreach (RoadModule module in selected.gameObject.GetComponentsInChildren<RoadModule>(true))
                    module.Repaint(state);
                status = "Sign updated. Text size stays fixed; changes belong to this sign and save.";
            });
            GUI.enabled = true;
        }

        bool DrawFreeform()
        {
            bool changed = false;
            // Elements are drawn in list order, so later items appear on top. Adding is capped at
            // 64 elements.
            List<SignElement> elements = signDraft.SignElements;
            GUILayout.Label("Freeform: select an element to drag it on the preview. List order is back to front.");
            GUILayout.BeginHorizontal();
            foreach (string kind in new[] { "Text", "Route", "Arrow", "Symbol", "Panel" })
                if (GUILayout.Button("+ " + kind) && elements.Count < 64)
                {
                    SignElement e = kind == "Arrow" ? SignDesign.Arrow(420, 250, 140, 250, -90) :
                        kind == "Panel" ? SignDesign.Panel(60, 60, 400, 150, "Green") :
                        kind == "Symbol" ? SignDesign.Symbol("Roundabout diagram", 300, 100, 350, 350, "Ink") :
                        SignDesign.Text(kind == "Route" ? "M1" : "Space Centre",
                            60, 70, 900, .75f, kind, "Left", "Ink");
                    // New text and route elements take the board height less 140 as their height.
                    if (kind == "Text" || kind == "Route") e.Height = SignDesign.Height(signDraft) - 140;
                    elements.Add(e); signElement = elements.Count - 1; changed = true;
                }
            GUILayout.EndHorizontal();
            if (elements.Count == 0) { GUILayout.Label("Blank board. Add an element above."); return changed; }
            // Clamped after any removal, since the selected index may now be past the end.
            signElement = Mathf.Clamp(signElement, 0, elements.Count - 1);
            signElement = GUILayout.SelectionGrid(signElement, elements.Select((e, i) =>
                (i + 1) + " " + e.Kind + " " + (e.Text ?? "").Split('\n')[0]).ToArray(), 2,
                new GUIStyle(GUI.skin.button) { wordWrap = true });
            SignElement current = elements[signElement];
            if (current.Kind == "Text" || current.Kind == "Route")
            {
                changed |= TextField("Text (fixed size)", ref current.Text, true);
                // The buffer is refreshed from the model unless this field has focus. A typed
                // value is applied only when it parses, is finite, and lies between 0.25 and 4.
                string sizeName = "LetterSize" + signElement;
                GUILayout.Label("Letter size (0.25–3)");
                if (!signInputs.ContainsKey(sizeName) || GUI.GetNameOfFocusedControl() != sizeName)
                    signInputs[sizeName] = Numbers.S(current.Size);
                GUI.SetNextControlName(sizeName);
                string sizeText = GUILayout.TextField(signInputs[sizeName]);
                if (sizeText != signInputs[sizeName])
                {
                    signInputs[sizeName] = sizeText;
                    if (double.TryParse(sizeText, NumberStyles.Float, Numbers.Culture, out double size)
                        && !double.IsNaN(size) && !double.IsInfinity(size) && size >= .25 && size <= 4)
                    { current.Size = (float)size; changed = true; }
                }
                changed |= Choice(ref current.Align, "Left", "Centre", "Right");
            }
            if (current.Kind == "Symbol")
            {
                string[] symbols = new[] { "Motorway", "Roundabout diagram", "Slash" }
                    .Concat(SignDesign.Warning).Concat(SignDesign.Regulatory).Concat(SignDesign.Mandatory)
                    .Concat(new[] { "Stop", "Give way", "Telephone", "Refuge", "Exit chevrons", "Motorway end slash" })
                    .Concat(SignExpansion.FacilitySymbols).Concat(SignExpansion.Lanes).ToArray();
                string[] labels = symbols.Select(symbol => symbol == "Motorway" ? "Preston By-pass" : symbol).ToArray();
                // An element whose text is not in the symbol list shows the first symbol, but is
                // changed only when another symbol is clicked.
                int symbolIndex = Math.Max(0, Array.IndexOf(symbols, current.Text));
                int picked = GUILayout.SelectionGrid(symbolIndex, labels, 3,
                    new GUIStyle(GUI.skin.button) { wordWrap = true });
                if (symbolIndex != picked) { current.Text = symbols[picked]; changed = true; }
            }
            changed |= Choice(ref current.Style, SignDesign.Colours);
            changed |= ElementNumber("X", ref current.X);
            changed |= ElementNumber("Y", ref current.Y);
            changed |= ElementNumber("Width", ref current.Width);
            changed |= ElementNumber("Height", ref current.Height);
            if (current.Kind == "Arrow") changed |= ElementNumber("Arrow angle (−90 = up)", ref current.Angle);
            GUILayout.BeginHorizontal();
            // Centring uses the bitmap width from SignPainter and the board height from the
            // draft's layout.
            if (GUILayout.Button("Centre horizontally")) { current.X = (SignPainter.Width - current.Width) / 2; changed = true; }
            if (GUILayout.Button("Centre vertically")) { current.Y = (SignDesign.Height(signDraft) - current.Height) / 2; changed = true; }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Swaps the element with its neighbour, moving it one step back or forward in draw
            // order while keeping it selected.
            if (GUILayout.Button("Back one") && signElement > 0)
            { elements.RemoveAt(signElement); elements.Insert(--signElement, current); changed = true; }
            if (GUILayout.Button("Forward one") && signElement < elements.Count - 1)
            { elements.RemoveAt(signElement); elements.Insert(++signElement, current); changed = true; }
            // The copy is offset by 12 units in both directions so it does not sit exactly over
            // the original.
            if (GUILayout.Button("Copy element") && elements.Count < 64)
            { SignElement copy = current.Copy(); copy.X += 12; copy.Y += 12; elements.Add(copy); signElement = elements.Count - 1; changed = true; }
            if (GUILayout.Button("Remove element")) { elements.RemoveAt(signElement); changed = true; }
            GUILayout.EndHorizontal();
            return changed;
        }

        bool ElementNumber(string label, ref int value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(195));
            string name = label + signElement;
            // The buffer is kept per label and element while the field has focus. Text the user
            // has not changed, values that do not parse, or that are unchanged, leave the model
            // alone and report no change.
            if (!signInputs.ContainsKey(name) || GUI.GetNameOfFocusedControl() != name)
                signInputs[name] = value.ToString(Numbers.Culture);
            GUI.SetNextControlName(name);
            string text = GUILayout.TextField(signInputs[name]);
            bool typed = text != signInputs[name];
            signInputs[name] = text;
            GUILayout.EndHorizontal();
            // For example, typing "12a" does not parse, so the model keeps its old value and no
            // change is reported. Typing "40" over 40 also reports no change.
            if (!typed || !int.TryParse(text, NumberStyles.Integer, Numbers.Culture, out int parsed) || parsed == value) return false;
            value = parsed;
            return true;
        }

        bool DrawSignCanvas()
        {
            // The canvas appears only after PaintPreview has produced a texture. It returns true
            // only for a drag that moved an element.
            if (preview == null) return false;
            // The preview is 320 px wide, and its height keeps the board's aspect ratio: board
            // height × 320 / SignPainter.Width.
            float width = 320, height = width * SignDesign.Height(signDraft) / SignPainter.Width;
            Rect canvas = GUILayoutUtility.GetRect(width, height, GUILayout.Width(width), GUILayout.Height(height));
            GUI.DrawTexture(canvas, preview, ScaleMode.StretchToFill);
            // Only unflagged freeform signs allow picking and dragging elements.
            if (signDraft.Layout != "Freeform" || signDraft.FlagMode) return false;
            List<SignElement> elements = signDraft.SignElements;
            signElement = Mathf.Clamp(signElement, 0, Math.Max(0, elements.Count - 1));
            if (elements.Count > 0)
            {
                SignElement active = elements[signElement];
                float scale = width / SignPainter.Width;
                // A yellow one-pixel outline shows the selected element, scaled from bitmap units
                // to canvas pixels.
                Rect marker = new Rect(canvas.x + active.X * scale, canvas.y + active.Y * scale,
                    active.Width * scale, active.Height * scale);
                Color oldColour = GUI.color; GUI.color = Color.yellow;
                GUI.DrawTexture(new Rect(marker.x, marker.y, marker.width, 1), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(marker.x, marker.yMax, marker.width, 1), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(marker.x, marker.y, 1, marker.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(marker.xMax, marker.y, 1, marker.height), Texture2D.whiteTexture);
                GUI.color = oldColour;
            }
            Event evt = Event.current;
            if (evt.type == EventType.MouseDown && evt.button == 0 && canvas.Contains(evt.mousePosition))
            {
                // Both axes use the same factor because the canvas keeps the bitmap's aspect
                // ratio.
                float bitmapX = (evt.mousePosition.x - canvas.x) * SignPainter.Width / width;
                float bitmapY = (evt.mousePosition.y - canvas.y) * SignPainter.Width / width;
                // The hit test runs from the last element to the first, so a click picks the
                // frontmost element under the pointer. Consuming the event stops other controls
                // from reacting.
                for (int i = elements.Count - 1; i >= 0; i--)
                    if (new Rect(elements[i].X, elements[i].Y, elements[i].Width, elements[i].Height)
                        .Contains(new Vector2(bitmapX, bitmapY)))
                    {
                        signElement = i; dragSign = true; signUndo.Push(signDraft.Copy(signDraft.Uuid)); evt.Use(); break;
                    }
            }
            // Any mouse release ends the drag, even outside the canvas.
            if (evt.type == EventType.MouseUp) dragSign = false;
            if (evt.type != EventType.MouseDrag || !dragSign || elements.Count == 0) return false;
            SignElement moved = elements[signElement];
            // A drag delta in canvas pixels becomes bitmap units and is rounded: a 10 px drag
            // moves 10 × SignPainter.Width / 320 units.
            moved.X += (int)Math.Round(evt.delta.x * SignPainter.Width / width);
            moved.Y += (int)Math.Round(evt.delta.y * SignPainter.Width / width);
            evt.Use(); return true;
        }

        bool TextField(string label, ref string value, bool multiline = false)
        {
            GUILayout.Label(label);
            // Multiline fields are taller for destination lists and freeform text. A null value is
            // edited as an empty string.
            string updated = multiline ? GUILayout.TextArea(value ?? "",
                GUILayout.Height(signDraft?.Layout == "Destination list" ? 160 :
                signDraft?.Layout == "Freeform" ? 110 : 52)) : GUILayout.TextField(value ?? "");
            if (updated == value) return false;
            value = updated; return true;
        }

        bool Choice(ref string value, params string[] options)
        {
            // A value not among the options shows the first option but is not written back until
            // another option is clicked.
            int current = Math.Max(0, Array.IndexOf(options, value));
            int updated = GUILayout.SelectionGrid(current, options, options.Length);
            if (updated == current) return false;
            value = options[updated]; return true;
        }

        void PaintPreview()
        {
            if (signDraft == null) return;
            // Composing also refreshes overflow, which controls the Apply button. The old texture
            // is destroyed after the new one exists, so no frame is left without one.
            Texture2D composed = SignPainter.Compose(signDraft, out overflow);
            if (preview != null) Destroy(preview);
            preview = composed;
        }

        IEnumerator DrawEarthPreview(List<EarthSegment> segments, int generation)
        {
            // Other pieces' applied segments are added to the field, so the preview accounts for
            // earthworks already on the terrain. The selected piece's own applied segments are
            // left out.
            List<EarthSegment> field = new List<EarthSegment>(segments);
            foreach (RoadState state in HighwaysSave.Current.Roads.Values)
                if (state.Uuid != selected.UUID) field.AddRange(state.Applied);
            EarthPreviewBuilder builder = new EarthPreviewBuilder(selected.CelestialBody,
                segments[0], new EarthworkField(field), 0.2, false);
            // Sampling yields after about 8 ms of work, so long previews spread over several
            // frames instead of stalling one.
            Stopwatch budget = Stopwatch.StartNew();
            for (int index = 0; index < segments.Count; index++)
            {
                using (IEnumerator<int> work = builder.AddSteps(segments[index]).GetEnumerator())
                {
                    while (true)
                    {
                        // Checked on every step, so a ClearPreview during sampling stops the
                        // coroutine without building anything.
                        if (generation != previewGeneration) yield break;
                        bool more;
                        // A failed step clears the preview and ends the coroutine. AdvancePreview
                        // has already written the error to the status line.
                        if (!AdvancePreview(work, out more)) { ClearPreview(); yield break; }
                        if (!more) break;
                        if (budget.ElapsedMilliseconds >= 8)
                        {
                            status = "Sampling earthworks preview: " + (index + 1) + " / " +
                                segments.Count + ". Move or select another piece to cancel.";
                            yield return null;
                            budget.Restart();
                        }
                    }
                }
            }
            // A final check stops a preview cancelled on the last step from being added after it
            // became stale.
            if (generation != previewGeneration) yield break;
            Safe(() =>
            {
                previewObjects.AddRange(builder.Finish()); earthPreview = segments;
                foreach (GameObject previewObject in previewObjects)
                    if (previewObject != null) previewObject.SetActive(UiShowing);
                status = "Preview: green estimates exposed fill; orange estimates KK cuttings. " +
                    "Apply builds closed fill 250 m below the road. Preview is optional.";
            });
        }

        /// <summary>
        /// C# does not allow yield return inside a try block that has a catch clause, so each
        /// MoveNext call is wrapped here instead and returns false on failure.
        /// </summary>
        bool AdvancePreview(IEnumerator<int> work, out bool more)
        {
            try { more = work.MoveNext(); return true; }
            catch (Exception ex)
            {
                more = false;
                status = "Terrain preview failed: " + ex.Message;
                Debug.LogError("[KerbinHighways] " + ex);
                return false;
            }
        }

        void ClearPreview()
        {
            // Bumping the generation cancels any running preview coroutine even when no preview
            // objects exist yet.
            previewGeneration++;
            earthPreview = null;
            foreach (GameObject previewObject in previewObjects)
                EarthPreviewBuilder.Dispose(previewObject);
            previewObjects.Clear();
        }

        /// <summary>
        /// Gives pier tops in the piece's local space. Non-bridge pieces use their KH_PierAnchor
        /// children raised by 1.4 m. Bridges get a pair of piers every 25 m along their length.
        /// </summary>
        static IEnumerable<Vector3> PierPositions(Transform tr, RoadDefinition def)
        {
            if (def.Shape != "Bridge")
            {
                foreach (Transform point in tr.GetComponentsInChildren<Transform>(true)
                    .Where(t => t.name.StartsWith("KH_PierAnchor")))
                    yield return tr.InverseTransformPoint(point.position) + Vector3.up * 1.4f;
                yield break;
            }
            // For example, a 60 m bridge with half-width 10 has stations 0, 25 and 50, giving six
            // positions at ±5.5 m from the centreline.
            for (double station = 0; station <= def.Length; station += 25)
                foreach (float sideAmount in new[] { -(float)def.HalfWidth * .55f, (float)def.HalfWidth * .55f })
                    yield return Earthworks.Centre(def, station) + Vector3.right * sideAmount;
        }

        /// <summary>
        /// Reports whether an earthwork update touches the ground below any pier, so the caller can
        /// rebuild the piers.
        /// </summary>
        internal static bool PiersAffected(StaticInstance instance, RoadDefinition def, EarthworkUpdate update)
        {
            CelestialBody body = instance.CelestialBody;
            Transform tr = instance.gameObject.transform;
            foreach (Vector3 localSupport in PierPositions(tr, def))
            {
                // The 1.4 m added in PierPositions is taken off again to reach the deck underside.
                Vector3 underside = tr.TransformPoint(localSupport - Vector3.up * 1.4f);
                // Converts the underside to a body-relative surface direction scaled to the body
                // radius. It is then tested as a single-point region of radius 2.
                Vector3d localNormal = ((Vector3d)body.GetRelSurfacePosition(
                    (Vector3d)underside)).normalized * body.Radius;
                if (update.Touches(EarthworkRegion.Points(new[] { localNormal }, 2))) return true;
            }
            return false;
        }

        internal static void BuildPiers(StaticInstance instance, RoadDefinition def)
        {
            // Any existing pier set is removed first, so repeated calls replace the piers rather
            // than stacking them.
            RemovePiers(instance);
            Transform tr = instance.gameObject.transform;
            GameObject pierRoot = new GameObject("KHConcretePiers");
            pierRoot.transform.SetParent(tr, false);
            pierRoot.layer = 15;
            var colliders = new List<Transform>();
            var material = new Material(Shader.Find("KSP/Diffuse"));
            material.color = new Color(.50f, .49f, .46f);
            // The material is created here and handed to OwnedMaterial on the root, so it is tied
            // to that root's lifetime.
            pierRoot.AddComponent<OwnedMaterial>().Value = material;
            var body = instance.CelestialBody;
            foreach (Vector3 localSupport in PierPositions(tr, def))
            {
                Vector3 underside = tr.TransformPoint(localSupport - Vector3.up * 1.4f);
                // Pier heights are world/body distances. Clearly they cannot be
                // calculated in kilometre coordinates whose single-precision
                // resolution can exceed five centimetres. Convert the support to
                // local body-fixed coordinates first and sample PQS there.
                Vector3d localUnderside = body.transform.InverseTransformPoint(underside);
                BridgeSupport support = BridgeSupport.FromUnderside(localUnderside,
                    body.pqsController.GetSurfaceHeight(localUnderside.normalized));
                // A null support means no pier is needed at this point, and it is skipped.
                if (support == null) continue;
                GameObject pier = new GameObject("ConcretePier");
                pier.AddComponent<BoxCollider>(); pier.layer = 15;
                pier.transform.SetParent(pierRoot.transform, false);
                Vector3 up = body.transform.TransformDirection((Vector3)support.Up);
                // Each pier is aligned with the body's local up and centred half its height below
                // the underside, so it spans from the deck down to the sampled surface.
                pier.transform.SetPositionAndRotation(underside - up * (float)(support.Height * .5),
                    Quaternion.FromToRotation(Vector3.up, up));
                Vector3 scale = pierRoot.transform.lossyScale;
                // Dividing by the root's lossy scale keeps each pier 1.2 m square and
                // support.Height tall in world units, even when the piece is scaled.
                pier.transform.localScale = new Vector3(1.2f / scale.x,
                    (float)support.Height / scale.y, 1.2f / scale.z);
                colliders.Add(pier.transform);
            }
            // The collected pier transforms and the shared material are handed to PierBatch.Build
            // along with the root.
            PierBatch.Build(pierRoot, material, colliders);
        }

        internal static void RemovePiers(StaticInstance instance)
        {
            if (instance?.gameObject == null) return;
            Transform old = instance.gameObject.transform.Find("KHConcretePiers");
            if (old == null) return;
            // Renaming and deactivating it right away stops a following BuildPiers or Find from
            // treating it as the current pier set, because Unity's Destroy takes effect only at
            // the end of the frame.
            old.name = "KHConcretePiersRetired";
            old.gameObject.SetActive(false);
            // A pier batch can still be referenced by this frame's GUI and the
            // surface collider. Remove it at the end of the frame.
            GameObject.Destroy(old.gameObject);
        }

        /// <summary>
        /// Runs an action, reporting the innermost exception's message on the status line and
        /// logging the full exception. Callers therefore throw InvalidOperationException to show
        /// user-facing messages.
        /// </summary>
        void Safe(Action action)
        {
            try { action(); }
            catch (Exception ex) { status = ex.GetBaseException().Message; Debug.LogError("[KerbinHighways] " + ex); }
        }
    }
}
