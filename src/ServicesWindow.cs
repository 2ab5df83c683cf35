/*
 * Runs a flight-scene window for refuelling, recharging and weighing the active vessel at Kerbal
 * Konstructs static service modules on Kerbin. Start loads the catalogue and hooks clicks,
 * launcher and UI events only when some definition offers fuel, charge or weigh. Update rescans
 * twice a second or whenever the active vessel changes: RefreshStations picks one station per
 * action and takes a weighbridge reading. OnGUI draws a small prompt while a service is in range,
 * or the full window when open. Transfer rescans, rechecks readiness, then hands pricing, payment
 * and resource addition to ServicePayments.Purchase.
 */
using KerbalKonstructs;
using KerbalKonstructs.Core;
using KSP.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace KerbinHighways
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class ServicesWindow : MonoBehaviour
    {
        /// <summary>
        /// One blocker serves both the prompt and the window; Update and OnGUI pass it whichever
        /// rectangle is on screen.
        /// </summary>
        private readonly GuiInputBlocker inputBlocker = new GuiInputBlocker(19760220, LockName);
        private const string LockName = "KerbinServicesUI";
        /// <summary>
        /// Starting position only; OnGUI clamps it back onto the screen every frame.
        /// </summary>
        private Rect window = new Rect(845, 95, 350, 290);
        private bool available, visible, uiHidden;
        /// <summary>
        /// UUIDs of statics the player clicked, passed to ServiceResources.Nearest on each scan and
        /// cleared when the window closes.
        /// </summary>
        private string clickedFuel, clickedCharger, clickedWeigh;
        private string status = "Click a pump, charger or weighbridge to select it.";
        private float nextScan;
        /// <summary>
        /// DrawFacility keeps the service buttons disabled on this frame, so the click that
        /// selected a static is not also taken as a button press.
        /// </summary>
        private int clickOpenedFrame = -1;
        /// <summary>
        /// Counts as showing unless onHideUI fired; with no UIMasterController the UI is treated as
        /// visible.
        /// </summary>
        private bool UiShowing => !uiHidden && (UIMasterController.Instance == null || UIMasterController.Instance.IsUIShowing);
        private List<ServiceLocation> stations = new List<ServiceLocation>();
        private bool showWeigh, weighReady;
        private double weighTonnes;
        private string weighReason = "Drive onto the weighbridge.";
        /// <summary>
        /// The vessel the last scan was made for; Update rescans at once when the active vessel
        /// differs.
        /// </summary>
        private Vessel weighedVessel;
        private ServiceLocation fuel, charger, weigh;

        private KSP.UI.Screens.ApplicationLauncherButton launcher;
        private Texture2D icon;

        public void Start()
        {
            Catalogue.Load();
            // Without any service definition nothing is registered, and Update and OnGUI return
            // early.
            available = Catalogue.All.Any(d => d.ServiceAction == "fuel" || d.ServiceAction == "charge" || d.ServiceAction == "weigh");
            if (!available) return;
            KerbalKonstructs.API.RegisterOnStaticClicked(OnClicked);
            GameEvents.onGUIApplicationLauncherReady.Add(AddLauncher);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(RemoveLauncher);
            GameEvents.onHideUI.Add(HideUI);
            GameEvents.onShowUI.Add(ShowUI);
            // Also add the button now if the launcher is already ready, rather than relying only
            // on the ready event.
            if (KSP.UI.Screens.ApplicationLauncher.Ready) AddLauncher();
        }

        public void OnDestroy()
        {
            // Unregister only what Start registered.
            if (available)
            {
                KerbalKonstructs.API.UnRegisterOnStaticClicked(OnClicked);
                GameEvents.onGUIApplicationLauncherReady.Remove(AddLauncher);
                GameEvents.onGUIApplicationLauncherDestroyed.Remove(RemoveLauncher);
                GameEvents.onHideUI.Remove(HideUI);
                GameEvents.onShowUI.Remove(ShowUI);
            }
            RemoveLauncher();
            inputBlocker.Release();
        }

        public void OnDisable()
        {
            inputBlocker.Release();
        }

        private void AddLauncher()
        {
            // Both Start and the ready event call this, so an existing button is kept rather than
            // duplicated.
            if (launcher != null || KSP.UI.Screens.ApplicationLauncher.Instance == null) return;
            icon = GameDatabase.Instance.GetTexture("KerbinServices/Assets/ServicesIcon", false) ?? GameDatabase.Instance.GetTexture("KerbinHighways/Assets/ToolbarIcon", false);
            // Toggling the button calls SetVisible, which syncs the button with
            // SetTrue(false)/SetFalse(false); passing false skips the callbacks and so avoids
            // re-entering SetVisible.
            launcher = KSP.UI.Screens.ApplicationLauncher.Instance.AddModApplication(() => SetVisible(true), () => SetVisible(false), null, null, null, null, KSP.UI.Screens.ApplicationLauncher.AppScenes.FLIGHT, icon);
            if (visible) launcher.SetTrue(false);
        }

        private void RemoveLauncher()
        {
            if (launcher != null && KSP.UI.Screens.ApplicationLauncher.Instance != null)
                KSP.UI.Screens.ApplicationLauncher.Instance.RemoveModApplication(launcher);
            launcher = null;
        }

        private void SetVisible(bool value)
        {
            visible = value;
            // Opening scans at once; closing drops clicked selections, leaves the weigh view and
            // releases the input lock.
            if (value) RefreshStations();
            else { clickedFuel = clickedCharger = clickedWeigh = null; showWeigh = false; inputBlocker.Release(); }
            if (launcher != null)
            {
                if (value) launcher.SetTrue(false);
                else launcher.SetFalse(false);
            }
        }
        private void HideUI() { uiHidden = true; inputBlocker.Release(); }
        private void ShowUI() { uiHidden = false; }

        private void OnClicked(StaticInstance instance)
        {
            // Clicks on destroyed or inactive statics are ignored.
            if (instance == null || instance.gameObject == null || !instance.gameObject.activeInHierarchy) return;
            RoadDefinition definition = Catalogue.Find(instance);
            if (!StaticClickRouting.OpensService(definition?.ServiceAction, UiShowing, GuiInputBlocker.PointerBlocked)) return;
            // Any allowed action other than fuel or charge is stored as a weighbridge click.
            if (definition.ServiceAction == "fuel") clickedFuel = instance.UUID;
            else if (definition.ServiceAction == "charge") clickedCharger = instance.UUID;
            else clickedWeigh = instance.UUID;
            showWeigh = definition.ServiceAction == "weigh";
            clickOpenedFrame = Time.frameCount;
            SetVisible(true);
            // Because + binds tighter than ?:, the 15 m hint is appended only for pumps and
            // chargers.
            status = showWeigh ? "Weighbridge selected." : (definition.ServiceAction == "fuel" ? "Fuel pump selected." : "Charging point selected.") + " Park within 15 m to use it.";
        }

        private void RefreshStations()
        {
            // Every result is reset first, so an early return leaves no station selected and
            // weighReady false.
            fuel = charger = weigh = null; weighReady = false; weighReason = "Drive onto the weighbridge."; stations.Clear();
            Vessel vessel = FlightGlobals.ActiveVessel;
            // Recorded even for an unusable vessel so Update does not rescan every frame for the
            // same vessel.
            weighedVessel = vessel;
            if (vessel == null || vessel.mainBody == null || vessel.mainBody.bodyName != "Kerbin" || !vessel.loaded || vessel.packed) return;
            foreach (StaticInstance instance in KKAdapter.ServiceInstances())
            {
                RoadDefinition definition = Catalogue.Find(instance);
                // Statics without a catalogue definition are skipped; the position is captured now
                // and later used for the distance label.
                if (definition != null) stations.Add(new ServiceLocation { Id = instance.UUID, Action = definition.ServiceAction, Position = instance.gameObject.transform.position });
            }
            fuel = ServiceResources.Nearest(stations, vessel.transform.position, "fuel", clickedFuel);
            charger = ServiceResources.Nearest(stations, vessel.transform.position, "charge", clickedCharger);
            weigh = ServiceResources.Nearest(stations, vessel.transform.position, "weigh", clickedWeigh);
            if (weigh != null)
            {
                // The weigh station is looked up again by UUID and its action rechecked before the
                // reading is taken.
                StaticInstance stationInstance = KerbalKonstructs.API.getStaticInstanceByUUID(weigh.Id);
                if (stationInstance != null && Catalogue.Find(stationInstance)?.ServiceAction == "weigh")
                    weighReady = ServiceWeighbridge.TryRead(vessel, stationInstance.gameObject?.transform, out weighTonnes, out weighReason);
            }
        }

        private bool Ready(ServiceLocation station, out string reason)
        {
            if (station == null) { reason = "No matching service module is loaded nearby."; return false; }
            StaticInstance instance = KerbalKonstructs.API.getStaticInstanceByUUID(station.Id);
            // A static whose definition no longer matches the station's action counts as
            // unavailable.
            if (instance == null || instance.gameObject == null || Catalogue.Find(instance)?.ServiceAction != station.Action) { reason = "The service module is no longer available."; return false; }
            // Range and vessel checks are left to CanServe, which also supplies the reason shown.
            return ServiceResources.CanServe(FlightGlobals.ActiveVessel, instance.gameObject.transform, out reason);
        }

        private bool Nearby()
        {
            string unused;
            // Only whether a service is usable matters here, so the reasons are discarded.
            return weighReady || Ready(fuel, out unused) || Ready(charger, out unused);
        }

        /// <summary>
        /// Centred 300 px prompt, never closer than 10 px to the left edge: a 1920 px screen gives
        /// x = 810, a 300 px screen gives x = 10.
        /// </summary>
        private Rect Prompt => new Rect(Math.Max(10, (Screen.width - 300) / 2), 145, 300, 34);

        public void Update()
        {
            if (!available) return;
            // Unscaled time keeps the half-second scan interval independent of time warp and
            // pause.
            if (FlightGlobals.ActiveVessel != weighedVessel || Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.5f;
                RefreshStations();
            }
            if (UiShowing && Input.GetKeyDown(KeyCode.J) && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))) SetVisible(!visible);
            // The lock covers the window when open and the prompt otherwise, and applies only in
            // flight, with UI shown, while the window is open or a service is usable.
            inputBlocker.Update(visible ? window : Prompt, HighLogic.LoadedSceneIsFlight && UiShowing && (visible || Nearby()));
        }

        public void OnGUI()
        {
            if (!available || !HighLogic.LoadedSceneIsFlight || !UiShowing) return;
            GUI.skin = HighLogic.Skin;
            if (!visible)
            {
                if (Nearby())
                {
                    // The prompt appears only while a service is usable; the blocker gets its
                    // rectangle before the button is drawn and Consume is called after it.
                    inputBlocker.Update(Prompt, true);
                    if (GUI.Button(Prompt, "Services available · Alt+J")) SetVisible(true);
                    inputBlocker.Consume();
                }
                return;
            }
            // Math.Max keeps the clamp range valid on screens smaller than the window; at 1280 px
            // wide x stays within 0 to 930.
            window.x = Mathf.Clamp(window.x, 0, Math.Max(0, Screen.width - window.width));
            window.y = Mathf.Clamp(window.y, 0, Math.Max(0, Screen.height - window.height));
            // The returned rectangle carries any drag made inside DrawWindow.
            window = inputBlocker.Window(window, DrawWindow, "Kerbin Services");
        }

        private void DrawWindow(int id)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(showWeigh ? "Alt+J - weighbridge" : "Alt+J - fuel/charge · range 15 m");
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", GUILayout.Width(65))) SetVisible(false);
            GUILayout.EndHorizontal();
            // The weighbridge section shows either in the weigh view or whenever the vessel is
            // currently on a bridge.
            if (showWeigh || weighReady)
            {
                GUILayout.Label("Weighbridge");
                GUILayout.Label(weighReason, GUILayout.MaxWidth(325));
                if (weighReady) GUILayout.Label("Total vessel mass: " + weighTonnes.ToString("0.000", CultureInfo.InvariantCulture) + " t");
                if (GUILayout.Button("Fuel / charging")) showWeigh = false;
            }
            if (!showWeigh)
            {
                DrawFacility("Fuel", fuel, true);
                GUILayout.Space(8);
                DrawFacility("Charging", charger, false);
            }
            GUILayout.Space(8);
            GUILayout.Label(status, GUILayout.MaxWidth(325));
            // Only the top 24 px strip drags the window, leaving the buttons below clickable.
            GUI.DragWindow(new Rect(0, 0, 350, 24));
        }

        private void DrawFacility(string title, ServiceLocation station, bool refuel)
        {
            bool ready = Ready(station, out string reason);
            Vessel vessel = FlightGlobals.ActiveVessel;
            string distance = station != null && vessel != null ? " · " + ServiceResources.Format(Vector3.Distance(vessel.transform.position, station.Position)) + " m" : "";
            GUILayout.Label(title + distance);
            GUILayout.Label(reason, GUILayout.MaxWidth(325));
            // Resource space is read only for a loaded, unpacked vessel; otherwise every amount is
            // zero and the button stays disabled.
            bool loaded = vessel != null && vessel.loaded && !vessel.packed && vessel.rootPart != null;
            double liquidFuel = loaded && refuel ? ServiceResources.Capacity(vessel, "LiquidFuel") : 0;
            double oxidiser = loaded && refuel ? ServiceResources.Capacity(vessel, "Oxidizer") : 0;
            double electricity = loaded && !refuel ? ServiceResources.Capacity(vessel, "ElectricCharge") : 0;
            GUILayout.Label(refuel ? $"Tank space: LF {ServiceResources.Format(liquidFuel)} / OX {ServiceResources.Format(oxidiser)}" : "Battery space: " + ServiceResources.Format(electricity) + " EC");
            // Amounts and prices share the order LF, OX for fuel and EC for charging, matching
            // Prices.
            double cost = ServicePayments.Quote(refuel ? new[] { liquidFuel, oxidiser } : new[] { electricity }, Prices(refuel));
            // A zero quote needs no Funding; otherwise funds must exist, pass Valid and cover the
            // cost.
            bool affordable = cost == 0 || (Funding.Instance != null && ServicePayments.Valid(Funding.Instance.Funds) && Funding.Instance.Funds >= cost);
            GUILayout.Label(cost > 0 ? "Fill price: " + ServiceResources.Format(cost) + " Funds" + (affordable ? "" : " · insufficient Funds") : "No charge.");
            // The button needs a ready station, enough Funds, a frame other than the selecting
            // click's, and some free space to fill.
            GUI.enabled = ready && affordable && Time.frameCount != clickOpenedFrame && (refuel ? liquidFuel + oxidiser > 0 : electricity > 0);
            if (GUILayout.Button(refuel ? "Refuel LF + OX" : "Recharge EC")) Transfer(refuel);
            // Restored so controls drawn after this stay enabled.
            GUI.enabled = true;
        }

        private static double[] Prices(bool refuel)
        {
            Game game = HighLogic.CurrentGame;
            ServiceSettings settings = game == null ? null : game.Parameters.CustomParams<ServiceSettings>();
            // Outside career or with charging switched off, prices are zeros with one entry per
            // resource; settings is read only when game is not null, thanks to short-circuit
            // evaluation.
            if (game == null || game.Mode != Game.Modes.CAREER || !settings.ChargeCareerFunds) return refuel ? new double[2] : new double[1];
            // Fuel prices are the resource unit cost times a multiplier, e.g. 0.8 × 2 gives 1.6;
            // EC uses its configured price directly.
            return refuel
                ? new[] { UnitCost("LiquidFuel") * settings.LiquidFuelMultiplier, UnitCost("Oxidizer") * settings.OxidizerMultiplier }
                : new double[] { settings.ElectricChargePrice };
        }

        private static double UnitCost(string name)
        {
            PartResourceDefinition definition = PartResourceLibrary.Instance == null ? null : PartResourceLibrary.Instance.GetDefinition(name);
            // A resource missing from the library costs nothing.
            return definition == null ? 0 : definition.unitCost;
        }

        private void Transfer(bool refuel)
        {
            try
            {
                // Rescanning here means the transfer uses the current position and station, not
                // the last half-second scan.
                RefreshStations();
                ServiceLocation station = refuel ? fuel : charger;
                if (!Ready(station, out string reason)) { status = reason; return; }
                Vessel vessel = FlightGlobals.ActiveVessel;
                string[] names = refuel ? new[] { "LiquidFuel", "Oxidizer" } : new[] { "ElectricCharge" };
                // The amount asked for is each resource's fillable space, in the order of names.
                double[] amounts = names.Select(name => ServiceResources.Capacity(vessel, name)).ToArray();
                Funding funds = Funding.Instance;
                double paid;
                // Purchase receives the amounts, prices and current Funds (NaN without Funding), a
                // callback adjusting Funds (null without Funding), and a callback adding up to a
                // limit of the resource at an index; it returns amounts added and reports the sum
                // paid.
                double[] added = ServicePayments.Purchase(amounts, Prices(refuel), funds == null ? double.NaN : funds.Funds,
                    funds == null ? null : new Action<double>(amount => funds.AddFunds(amount, TransactionReasons.None)),
                    (index, limit) => ServiceResources.Add(vessel, names[index], limit), out paid);
                // Indices of added follow names, so 0 is LF or EC and 1 is OX.
                status = refuel ? "Added " + ServiceResources.Format(added[0]) + " LF and " + ServiceResources.Format(added[1]) + " OX." : "Added " + ServiceResources.Format(added[0]) + " EC.";
                if (paid > 0) status += " Paid " + ServiceResources.Format(paid) + " Funds.";
            }
            catch (Exception e) { status = "Service failed: " + e.GetBaseException().Message; Debug.LogException(e); }
        }
    }

    internal static class ServiceWeighbridge
    {
        /// <summary>
        /// Height of the deck surface in the facility's local space.
        /// </summary>
        internal const float DeckHeight = 0.12f;

        /// <summary>
        /// Accepts local points with |x| ≤ 3 and |z| ≤ 6 and y from −2.88 to 3.12; NaN or infinite
        /// coordinates are rejected.
        /// </summary>
        internal static bool OnPlatform(Vector3 local)
        {
            return Finite(local.x) && Finite(local.y) && Finite(local.z)
                && Math.Abs(local.x) <= 3 && Math.Abs(local.z) <= 6
                && Math.Abs(local.y - DeckHeight) <= 3;
        }

        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        internal static bool TryRead(Vessel vessel, Transform facility, out double tonnes, out string reason)
        {
            tonnes = 0; reason = "Drive onto the weighbridge.";
            if (vessel == null || !vessel.isActiveVessel || vessel.mainBody == null
                || vessel.mainBody.bodyName != "Kerbin" || !vessel.loaded || vessel.packed
                || vessel.rootPart == null || !vessel.Landed || facility == null
                || !facility.gameObject.activeInHierarchy) return false;
            // The vessel position is converted into the facility's local frame, so the platform
            // box follows the facility's position, rotation and scale.
            if (!OnPlatform(facility.InverseTransformPoint(vessel.transform.position))) return false;
            tonnes = vessel.GetTotalMass();
            // An invalid mass keeps tonnes as read but replaces the reason and returns false.
            if (double.IsNaN(tonnes) || double.IsInfinity(tonnes) || tonnes < 0) { reason = "Mass reading unavailable."; return false; }
            // On success the reason holds the vessel's display name, which the window shows above
            // the mass.
            reason = vessel.GetDisplayName();
            return true;
        }
    }
}
