/*
 * Runs the toll plazas during flight. Update keeps a Gate of TollBarriers for each active toll
 * static in the current save, rescanning the save at most once per second. At most every 0.1
 * seconds it refreshes each barrier and copies paid permits into the plaza's TollTickets under
 * "side:lane" keys, so tickets persist with the save and are restored when gates are rebuilt. An
 * IMGUI window for paying and editing opens when a toll static is clicked or when the active
 * vessel enters an unpaid lane's approach zone. Pay and Draw both act on the selected UUID's
 * RoadState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using UnityEngine;

namespace KerbinHighways
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class TollWindow : MonoBehaviour
    {
        sealed class Gate
        {
            internal KerbalKonstructs.Core.StaticInstance Instance;
            internal RoadDefinition Definition;
            internal Transform Root;
            internal readonly List<TollBarrier> Barriers = new List<TollBarrier>();
            internal void Dispose() { foreach (TollBarrier barrier in Barriers) barrier.Dispose(); Barriers.Clear(); }
        }

        readonly GuiInputBlocker blocker = new GuiInputBlocker(19760221, "KerbinHighwaysTolls");
        readonly Dictionary<string, Gate> gates = new Dictionary<string, Gate>();
        Rect window = new Rect(845, 110, 370, 330);
        /// <summary>
        /// dismissed blocks the automatic popup after the player closes the window, until the
        /// vessel is outside every approach zone.
        /// </summary>
        bool visible, hidden, enabledDraft, edit, dismissed;
        string selected, feeDraft = "10", status = "Stop before the barrier to pay.";
        int openedFrame;
        float nextTick, nextScan;
        HighwaysSave save;
        int generation = -1;

        bool UiShowing { get { return !hidden && (KSP.UI.UIMasterController.Instance == null || KSP.UI.UIMasterController.Instance.IsUIShowing); } }
        bool Career { get { return HighLogic.CurrentGame != null && HighLogic.CurrentGame.Mode == Game.Modes.CAREER; } }
        /// <summary>
        /// Payment applies only in career mode, with the game setting on, the plaza enabled and a
        /// non-zero fee; otherwise the barriers stay open.
        /// </summary>
        bool Required(RoadState state) { return TollPassage.PaymentRequired(Career, HighLogic.CurrentGame != null && HighLogic.CurrentGame.Parameters.CustomParams<TollSettings>().RequirePayments, state.TollEnabled, state.TollCost); }

        public void Start()
        {
            Catalogue.Load();
            KerbalKonstructs.API.RegisterOnStaticClicked(Clicked);
            GameEvents.onHideUI.Add(Hide);
            GameEvents.onShowUI.Add(Show);
        }

        public void OnDestroy()
        {
            KerbalKonstructs.API.UnRegisterOnStaticClicked(Clicked);
            GameEvents.onHideUI.Remove(Hide);
            GameEvents.onShowUI.Remove(Show);
            blocker.Release(); Clear();
        }

        public void OnDisable()
        {
            blocker.Release();
            Clear();
        }

        void Clear()
        {
            foreach (Gate gate in gates.Values) gate.Dispose();
            gates.Clear();
        }
        void Hide() { hidden = true; blocker.Release(); }
        void Show() { hidden = false; }

        /// <summary>
        /// Reloads the edit drafts from the plaza's saved toggle and fee, dropping any unapplied
        /// edits. openedFrame marks the frame in which the window opened.
        /// </summary>
        void Select(string uuid)
        {
            RoadState state = HighwaysSave.State(KerbalKonstructs.API.getStaticInstanceByUUID(uuid));
            if (state == null) return;
            selected = uuid; enabledDraft = state.TollEnabled; feeDraft = Numbers.S(state.TollCost);
            openedFrame = Time.frameCount; visible = true; edit = false;
        }

        void Clicked(KerbalKonstructs.Core.StaticInstance instance)
        {
            if (instance == null || instance.gameObject == null || !instance.gameObject.activeInHierarchy) return;
            if (!StaticClickRouting.OpensToll(Catalogue.Find(instance)?.ServiceAction,
                    UiShowing, GuiInputBlocker.PointerBlocked)) return;
            Select(instance.UUID);
        }

        /// <summary>
        /// A gate is rebuilt, and its tickets re-read, when its static instance, root transform or
        /// definition changes. Gates whose statics are no longer found or active are disposed.
        /// Families D3M and D3 get three lanes, D2 gets two and any other family gets one, each on
        /// both sides.
        /// </summary>
        void Scan()
        {
            HashSet<string> found = new HashSet<string>();
            foreach (RoadState state in HighwaysSave.Current.Roads.Values.ToArray())
            {
                RoadDefinition definition;
                if (!Catalogue.ById.TryGetValue(state.Definition, out definition) || definition.ServiceAction != "toll") continue;
                KerbalKonstructs.Core.StaticInstance instance = KerbalKonstructs.API.getStaticInstanceByUUID(state.Uuid);
                if (instance?.gameObject == null || !instance.gameObject.activeInHierarchy) continue;
                Gate gate;
                if (gates.TryGetValue(state.Uuid, out gate))
                {
                    if (!object.ReferenceEquals(gate.Instance, instance) || gate.Root != instance.gameObject.transform || gate.Definition.Id != definition.Id)
                    {
                        gate.Dispose();
                        gates.Remove(state.Uuid);
                        gate = null;
                    }
                }
                if (gate == null)
                {
                    gate = new Gate { Instance = instance, Definition = definition, Root = instance.gameObject.transform };
                    gates[state.Uuid] = gate;
                    int lanes = definition.Family == "D3M" || definition.Family == "D3" ? 3 :
                        definition.Family == "D2" ? 2 : 1;
                    foreach (int side in new[] { -1, 1 })
                        for (int lane = 0; lane < lanes; ++lane)
                        {
                            TollBarrier barrier = new TollBarrier(instance.gameObject.transform, side, lane,
                                lanes, (float)definition.TollHalfWidth);
                            string stored;
                            Guid vessel;
                            // A stored ticket reopens the lane for the same vessel after a rebuild
                            // or reload; entries that fail to parse are ignored.
                            if (state.TollTickets.TryGetValue(side + ":" + lane, out stored) &&
                                Guid.TryParse(stored, out vessel))
                                barrier.Permit.Restore(vessel);
                            gate.Barriers.Add(barrier);
                        }
                }
                found.Add(state.Uuid);
            }
            foreach (string removed in gates.Keys.Where(id => !found.Contains(id)).ToArray())
            { gates[removed].Dispose(); gates.Remove(removed); }
        }

        bool Eligible(Vessel v)
        {
            // Only a loaded, unpacked, landed vessel with a root part on Kerbin can pay or trigger
            // the popup.
            return v != null && v.loaded && !v.packed && v.Landed && v.rootPart != null && v.mainBody?.bodyName == "Kerbin";
        }

        TollBarrier Approach(string uuid)
        {
            Vessel v = FlightGlobals.ActiveVessel; Gate gate;
            if (!Eligible(v) || !gates.TryGetValue(uuid ?? "", out gate) || gate.Instance?.gameObject == null) return null;
            // The vessel position is taken into the plaza's local space, matching the approach
            // zones; the first barrier whose zone contains it is returned.
            Vector3 p = gate.Instance.gameObject.transform.InverseTransformPoint(v.transform.position);
            return gate.Barriers.FirstOrDefault(b => b.AtApproach(p));
        }

        public void Update()
        {
            blocker.Update(window, visible && UiShowing && HighLogic.LoadedSceneIsFlight);
            HighwaysSave current = HighwaysSave.Current;
            // A different save object or a new load generation discards every gate, so barriers
            // and tickets are rebuilt from the loaded state at the next scan.
            if (current != save || (current != null && current.LoadGeneration != generation))
            {
                Clear(); save = current; generation = current?.LoadGeneration ?? -1; visible = false;
                dismissed = false; nextScan = 0f;
            }
            // While the save is restoring, or after a restore error, no gates are kept and
            // rescanning starts afresh afterwards.
            if (current == null || current.IsRestoring || !string.IsNullOrEmpty(current.RestoreError))
            { Clear(); nextScan = 0f; return; }
            if (Time.unscaledTime < nextTick) return;
            nextTick = Time.unscaledTime + 0.1f;
            // Any error is logged and forces a rescan on the next tick, instead of stopping later
            // updates.
            try
            {
                if (Time.unscaledTime >= nextScan) { Scan(); nextScan = Time.unscaledTime + 1f; }
                bool nearAny = false;
                foreach (KeyValuePair<string, Gate> pair in gates)
                {
                    RoadState state;
                    if (!current.Roads.TryGetValue(pair.Key, out state)) continue;
                    bool paymentRequired = Required(state);
                    foreach (TollBarrier barrier in pair.Value.Barriers)
                    {
                        barrier.Refresh(!paymentRequired);
                        string key = barrier.Side + ":" + barrier.Lane;
                        // Permits are mirrored into the saved tickets every tick, so a lapsed or
                        // reset permit also drops its entry.
                        if (barrier.Permit.Paid) state.TollTickets[key] = barrier.Permit.Vessel.ToString();
                        else state.TollTickets.Remove(key);
                    }
                    TollBarrier near = Approach(pair.Key);
                    if (near != null)
                    {
                        nearAny = true;
                        // The popup opens only for an unpaid lane that needs payment, while no
                        // window is already shown, not dismissed, the UI is visible and
                        // StaticClickRouting.ConstructionOpen is false.
                        if (paymentRequired && !near.Permit.Paid && !visible && !dismissed && UiShowing && !StaticClickRouting.ConstructionOpen)
                        { Select(pair.Key); status = "Stop, then pay to raise this lane's barrier."; }
                    }
                }
                if (!nearAny) dismissed = false;
            }
            catch (Exception error) { Debug.LogError("[KerbinHighways] Toll update: " + error); nextScan = 0f; }
        }

        void Pay()
        {
            Vessel vessel = FlightGlobals.ActiveVessel; TollBarrier near = Approach(selected);
            RoadState state = HighwaysSave.State(KerbalKonstructs.API.getStaticInstanceByUUID(selected));
            // Paying needs the vessel to be in one lane's approach zone and nearly stopped, with a
            // surface speed of at most 1.
            if (near == null || state == null || !Eligible(vessel) || vessel.srfSpeed > 1d)
            { status = "Stop before the barrier in your lane to pay."; return; }
            if (!Required(state)) { status = "This plaza is free; no payment is needed."; return; }
            Funding funds = Funding.Instance;
            TollPayment result;
            // required is passed as true because Required was checked just above. Without Funding
            // the balance is NaN, which Charge reports as Unavailable. AddFunds receives the
            // negated fee.
            bool paid = near.Permit.Purchase(vessel.id, Career, true, state.TollCost, funds != null ?
                funds.Funds : double.NaN, amount => funds.AddFunds(amount,
                TransactionReasons.None), out result);
            if (paid && near.Permit.Paid)
                state.TollTickets[near.Side + ":" + near.Lane] = vessel.id.ToString();
            status = paid ? "Paid " + Numbers.S(state.TollCost) + " Funds. Your lane is open." :
                result == TollPayment.Insufficient ? "Insufficient Funds. The barrier stays closed." : "Payment unavailable. The barrier stays closed.";
            // An immediate refresh opens the lane without waiting for the next tick.
            near.Refresh(!Required(state));
        }

        public void OnGUI()
        {
            if (!visible || !UiShowing || !HighLogic.LoadedSceneIsFlight) return;
            if (KerbalKonstructs.API.getStaticInstanceByUUID(selected)?.gameObject == null)
            { visible = false; blocker.Release(); return; }
            GUI.skin = HighLogic.Skin;
            // Keeps the window fully on screen, or at the top-left edge if the screen is smaller
            // than the window.
            window.x = Mathf.Clamp(window.x, 0f, Math.Max(0f, Screen.width - window.width));
            window.y = Mathf.Clamp(window.y, 0f, Math.Max(0f, Screen.height - window.height));
            window = blocker.Window(window, Draw, "Kerbin Highways · toll plaza");
        }

        void Draw(int id)
        {
            // Controls are inert during the frame the window opened in, so input from that frame
            // cannot press a button.
            bool active = Time.frameCount != openedFrame; GUI.enabled = active;
            if (GUILayout.Button("Close")) { visible = false; dismissed = true; blocker.Release(); }
            RoadState state = HighwaysSave.State(KerbalKonstructs.API.getStaticInstanceByUUID(selected));
            if (state == null) return;
            bool paymentRequired = Required(state);
            TollBarrier near = Approach(selected); Vessel vessel = FlightGlobals.ActiveVessel;
            GUILayout.Label(paymentRequired ? "Fee: " + Numbers.S(state.TollCost) + " Funds" : "Free passage — barriers open");
            if (Funding.Instance != null) GUILayout.Label("Balance: " + Numbers.S(Funding.Instance.Funds) + " Funds");
            // The Pay button is enabled under the same conditions Pay checks, plus an unpaid
            // permit.
            GUI.enabled = active && paymentRequired && near != null && Eligible(vessel) && vessel.srfSpeed <= 1d &&
                !near.Permit.Paid;
            if (GUILayout.Button("Pay " + Numbers.S(state.TollCost) + " Funds and open barrier")) Pay();
            GUI.enabled = active;
            edit = GUILayout.Toggle(edit, "Edit plaza settings");
            if (edit)
            {
                TollSettings settings = HighLogic.CurrentGame.Parameters.CustomParams<TollSettings>();
                // This toggle changes the game-wide parameter at once, unlike the plaza drafts,
                // which take effect only through Apply.
                settings.RequirePayments = GUILayout.Toggle(settings.RequirePayments, "Game setting: require toll payments");
                enabledDraft = GUILayout.Toggle(enabledDraft, "Require payment at this plaza");
                GUILayout.Label("Fee (0 means free passage)");
                feeDraft = GUILayout.TextField(feeDraft, 20);
                if (GUILayout.Button("Apply plaza settings"))
                {
                    double cost;
                    // An invalid fee leaves the plaza unchanged. A valid one is written into the
                    // RoadState, and setting nextTick to 0 makes the next Update run a tick
                    // immediately.
                    if (!double.TryParse(feeDraft, NumberStyles.Float, Numbers.Culture, out cost) || !TollPassage.ValidFee(cost))
                        status = "Enter a fee from 0 to 1,000,000.";
                    else
                    { state.TollEnabled = enabledDraft; state.TollCost = cost; status = "Applied. Save the game to retain these settings."; nextTick = 0f; }
                }
            }
            GUI.enabled = true; GUILayout.Label(status); GUI.DragWindow(new Rect(0, 0, 370, 24));
        }
    }
}
