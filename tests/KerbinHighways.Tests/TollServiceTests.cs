/*
 * Tests for the toll plaza and Kerbin Services features, driven through the shared host fixture
 * with text commands such as "click", "vessel move" and "frames". The host-backed tests place real
 * pieces with the editor, change settings and read back windows, barrier colliders and save state.
 * The constructor remembers the vessel's position and Funds, then moves it to a fixed spot.
 * Dispose removes every piece placed through Place, resets the settings, Funds, speed, position
 * and resource amounts, so each test starts from the same state. The Theory and pure Fact tests at
 * the end call the rule methods directly, with no host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KerbalKonstructs.Core;
using UnityEngine;
using Xunit;

namespace KerbinHighways.Tests
{
    /// <summary>
    /// Toll plaza (P1-P4) and Kerbin Services (V1-V4) jobs, played through the host at a spot of their own; each test
    /// places its pieces with the editor and takes them, the settings, Funds and the vessel back afterwards.
    /// </summary>
    [Collection("host")]
    public sealed class TollServiceTests : IDisposable
    {
        /// <summary>
        /// Host command run by the constructor, so every host test starts at the same latitude and
        /// longitude and the distances the tests expect hold.
        /// </summary>
        const string Spot = "vessel goto -0.085 -74.54";
        readonly HostFixture fixture;
        readonly List<string> placed = new List<string>();
        /// <summary>
        /// Captured before the constructor moves the vessel, so Dispose can put the vessel and
        /// balance back as they were.
        /// </summary>
        readonly double lat, lon, funds;

        public TollServiceTests(HostFixture fixture)
        {
            this.fixture = fixture;
            lat = FlightGlobals.ActiveVessel.latitude; lon = FlightGlobals.ActiveVessel.longitude; funds = Funding.Instance.Funds;
            Run(Spot);
        }

        public void Dispose()
        {
            // Open windows are closed first, so no later test finds a stale window through the
            // substring match in Window.
            foreach (string w in new[] { "Kerbin Services", "toll plaza", "road editor" })
                if (Window(w) != null) Run("click Close");
            // Each placed piece is removed both from Kerbal Konstructs and from the road registry,
            // so no toll ticket or plaza setting leaks into the next test's save.
            foreach (string uuid in placed)
            {
                KerbalKonstructs.API.RemoveStatic(uuid);
                RoadRegistry.Remove(HighwaysSave.Current.Roads, uuid);
            }
            // These are the values the tests rely on as defaults: P1 expects open barriers with
            // payments off, and V2's 1.5 Funds for 150 EC comes from the 0.01 price.
            foreach (string s in new[] { "TollSettings RequirePayments false", "ServiceSettings ChargeCareerFunds true", "ServiceSettings ElectricChargePrice 0.01" })
                Run("setting " + s);
            Run("funds " + funds.ToString(CultureInfo.InvariantCulture));
            // Speed is zeroed before the goto, so the vessel does not keep moving once it is back
            // at the start.
            Run("vessel speed 0");
            Run(string.Format(CultureInfo.InvariantCulture, "vessel goto {0} {1}", lat, lon));
            // Liquid fuel is set to 100, oxidizer to 120 and every other resource to 50. Later
            // tests then start from the same partial fill that the refuel amounts and prices in V2
            // and V4 depend on.
            foreach (PartResource r in FlightGlobals.ActiveVessel.parts.SelectMany(p => p.Resources))
                r.amount = r.resourceName == "LiquidFuel" ? 100 : r.resourceName == "Oxidizer" ? 120 : 50;
            Run("frames 30");
        }

        /// <summary>
        /// Returns the host's reply text, which some tests check for words such as "clicked" or
        /// "picked".
        /// </summary>
        string Run(string command) => fixture.Run(command);

        /// <summary>
        /// Substring match on the title. It returns the first window that matches, or null when
        /// none is open.
        /// </summary>
        static GUIWindow Window(string title) => GUIHost.Windows.FirstOrDefault(w => w.Title != null && w.Title.Contains(title));

        /// <summary>
        /// Lists one line per control and adds " (disabled)" to disabled ones, so asserts can check
        /// whether a button is enabled. It gives an empty string when the window is absent.
        /// </summary>
        static string Shown(string title) => string.Join("\n", Window(title)?.Controls.Select(c => c.Text + (c.Enabled ? "" : " (disabled)")) ?? new string[0]);

        // Places a library piece 20 m north of the vessel with the editor, as a player does, and closes the editor.
        string Place(string family, string shape)
        {
            // Alt+H opens the editor only when it is not already open.
            if (Window("road editor") == null) Run("key alt+h");
            // The nth button whose label ends in " ▾" is a dropdown: index 0 picks the family,
            // index 1 the shape. The label is read fresh on each call, because it changes once a
            // choice is made.
            Func<int, string> chooser = n => Window("road editor").Controls.Where(c => c.Kind == "Button" && c.Text.EndsWith(" ▾")).ElementAt(n).Text;
            Run("click " + chooser(0)); Run("click " + family);
            Run("click " + chooser(1)); Run("click " + shape);
            // The UUIDs are taken before placing, so that Single below finds exactly the new
            // instance. It throws if placing added none or more than one.
            var before = new HashSet<string>(StaticDatabase.allStaticInstances.Select(s => s.UUID));
            Assert.Contains("clicked", Run("click Place selected piece"));
            Run("click Close");
            string uuid = StaticDatabase.allStaticInstances.Select(s => s.UUID).Single(u => !before.Contains(u));
            // The UUID is recorded at once, so Dispose removes the piece even if a later assert
            // fails.
            placed.Add(uuid);
            Run("frames 5");
            return uuid;
        }

        /// <summary>
        /// Looks up the child named KH_TollBarrier_side_lane, including inactive ones, and returns
        /// whether its collider is enabled. An enabled collider blocks traffic, so true means
        /// closed. First throws if the plaza has no such barrier.
        /// </summary>
        static bool Closed(string uuid, int side, int lane) => KerbalKonstructs.API.getStaticInstanceByUUID(uuid).gameObject
            .GetComponentsInChildren<Transform>(true).First(t => t.name == "KH_TollBarrier_" + side + "_" + lane).GetComponent<Collider>().enabled;

        /// <summary>
        /// Order is side -1 lanes 0,1,2, then side 1 lanes 0,1,2. Index 3 is side 1 lane 0, the
        /// lane the rover uses in P1 and P3.
        /// </summary>
        static IEnumerable<bool> Barriers(string uuid) =>
            from side in new[] { -1, 1 } from lane in new[] { 0, 1, 2 } select Closed(uuid, side, lane);

        // The plaza lies 20 m north of the spot, heading east: local +z is east, local +x south.
        string Plaza()
        {
            string uuid = Place("D3M", "Toll Plaza");
            Run("setting TollSettings RequirePayments true");
            // Sixty frames let the barriers react to the setting before the test reads them.
            Run("frames 60");
            return uuid;
        }

        [Fact]
        public void P1_BarrierPerLaneAndSideClosedWhileUnpaidAndOpenWhenFree()
        {
            string uuid = Place("D3M", "Toll Plaza");
            Run("frames 60");
            // With payments off, as Dispose leaves them, all six barrier colliders start disabled.
            Assert.Equal(6, Barriers(uuid).Count(open => !open));
            Run("setting TollSettings RequirePayments true");
            Run("frames 10");
            Assert.All(Barriers(uuid), Assert.True);
            Run("setting TollSettings RequirePayments false");
            Run("frames 10");
            Assert.All(Barriers(uuid), Assert.False);
            // A rover parked on the line of side 1, lane 0 keeps that barrier open until it has moved away.
            Run("vessel move 16 66");
            Run("setting TollSettings RequirePayments true");
            Run("frames 10");
            // Only index 3 (side 1, lane 0, under the rover) stays open. The other five close.
            Assert.Equal(new[] { true, true, true, false, true, true }, Barriers(uuid));
            Run("vessel move 0 -20");
            Run("frames 10");
            Assert.All(Barriers(uuid), Assert.True);
        }

        [Fact]
        public void P2_ApproachInLaneOpensThePrompt()
        {
            Plaza();
            // The first move leaves the vessel outside any lane approach, so no prompt opens yet.
            Run("vessel move 24 20");
            Run("frames 10");
            Assert.Null(Window("toll plaza"));
            Run("vessel move 0 30");
            Run("frames 10");
            Assert.Contains("Stop, then pay to raise this lane's barrier.", Shown("toll plaza"));
            // Ten Funds matches the default TollCost that RoadState.Load falls back to.
            Assert.Contains("Fee: 10 Funds", Shown("toll plaza"));
        }

        [Fact]
        public void P3_PayTakesTheFeeOpensThisLaneAndKeepsTheTicketOverReload()
        {
            string uuid = Plaza();
            Run("vessel move 16 80");
            Run("frames 10");
            // A balance of 5 is below the 10 fee, so payment is refused and nothing is debited.
            Run("funds 5");
            Run("click Pay 10 Funds and open barrier");
            Assert.Contains("Insufficient Funds. The barrier stays closed.", Shown("toll plaza"));
            Assert.True(Closed(uuid, 1, 0));
            Run("funds 100");
            // While the vessel is moving the Pay button is disabled. The vessel must stop before
            // it can pay.
            Run("vessel speed 3");
            Assert.Contains("Pay 10 Funds and open barrier (disabled)", Shown("toll plaza"));
            Run("vessel speed 0");
            Run("click Pay 10 Funds and open barrier");
            Assert.Contains("Paid 10 Funds. Your lane is open.", Shown("toll plaza"));
            // 100 minus the 10 fee.
            Assert.Equal(90d, Funding.Instance.Funds);
            Run("frames 10");
            Assert.Equal(new[] { true, true, true, false, true, true }, Barriers(uuid));
            // Tickets are keyed "side:lane" and hold the paying vessel's id as a string.
            Assert.Equal(FlightGlobals.ActiveVessel.id.ToString(), HighwaysSave.Current.Roads[uuid].TollTickets["1:0"]);
            Run("save");
            Run("load");
            Run("frames 60");
            // After reload the stored ticket keeps side 1 lane 0 open without a new payment.
            Assert.Equal(new[] { true, true, true, false, true, true }, Barriers(uuid));
            // Driving out of the plaza band lapses the permit and drops the ticket.
            Run("vessel move 0 -60");
            Run("frames 10");
            Assert.True(Closed(uuid, 1, 0));
            Assert.Empty(HighwaysSave.Current.Roads[uuid].TollTickets);
        }

        [Fact]
        public void P4_PlazaSettingsFromAClickSurviveReload()
        {
            string uuid = Plaza();
            // Picking the plaza makes the toll plaza window show that plaza's settings.
            Assert.Contains("picked", Run("pick " + uuid));
            Run("frames 1");
            Run("toggle Edit plaza settings");
            // This clears the plaza's own switch, which defaults to true, so the plaza stops
            // charging while the global setting stays on.
            Run("toggle Require payment at this plaza");
            // -3 is outside the range ValidFee accepts, so Apply is rejected with the range
            // message.
            Run("set Fee (0 means free passage) -3");
            Run("click Apply plaza settings");
            Assert.Contains("Enter a fee from 0 to 1,000,000.", Shown("toll plaza"));
            Run("set Fee (0 means free passage) 25");
            Run("click Apply plaza settings");
            Assert.Contains("Applied. Save the game to retain these settings.", Shown("toll plaza"));
            Run("frames 10");
            // All barriers open, because the disabled plaza needs no payment even though
            // RequirePayments is true.
            Assert.All(Barriers(uuid), Assert.False);
            Run("save");
            Run("load");
            Run("frames 60");
            RoadState state = HighwaysSave.Current.Roads[uuid];
            Assert.False(state.TollEnabled);
            Assert.Equal(25d, state.TollCost);
            Assert.True(HighLogic.CurrentGame.Parameters.CustomParams<TollSettings>().RequirePayments);
            Assert.All(Barriers(uuid), Assert.False);
        }

        [Fact]
        public void V1_ServicesWindowOpensFromKeyToolbarPromptAndPumpClick()
        {
            string pump = Place("Services", "Fuel Pump");
            // Alt+J toggles the window: the first press opens it and the second closes it.
            Run("key alt+j");
            Assert.NotNull(Window("Kerbin Services"));
            Run("key alt+j");
            Assert.Null(Window("Kerbin Services"));
            string toolbar = Run("toolbar");
            // The toolbar command lists one entry per line as "index:…". The index of the
            // ServicesWindow entry is passed back to press that button.
            string index = toolbar.Split('\n').First(l => l.Contains("ServicesWindow")).Split(':')[0];
            Run("toolbar " + index);
            Assert.NotNull(Window("Kerbin Services"));
            Run("click Close");
            Run("vessel move 12 0");
            Run("frames 30");
            // Near a service module a prompt button appears, and it opens the same window.
            Run("click Services available · Alt+J");
            Assert.NotNull(Window("Kerbin Services"));
            Run("click Close");
            Run("pick " + pump);
            Assert.Contains("Fuel pump selected. Park within 15 m to use it.", Shown("Kerbin Services"));
        }

        [Fact]
        public void V2_RefuelAndRechargeWithin15mChargeCareerFunds()
        {
            Place("Services", "Fuel Pump");
            Run("vessel move 0 30");
            Place("Services", "Charger");
            Run("vessel move 0 -30");
            Run("funds 1000");
            Run("key alt+j");
            // Each piece is placed 20 m from the vessel, so the window starts out of range and
            // both service buttons are disabled.
            Assert.Contains("Move within 15 m of the service module (currently 20.0 m).", Shown("Kerbin Services"));
            Assert.Contains("Refuel LF + OX (disabled)", Shown("Kerbin Services"));
            Run("vessel move 12 0");
            Run("frames 30");
            Assert.Contains("Fill price: 265.6 Funds", Shown("Kerbin Services"));
            Run("click Refuel LF + OX");
            Assert.Contains("Added 260 LF and 320 OX. Paid 265.6 Funds.", Shown("Kerbin Services"));
            // 1000 minus the 265.6 fill price.
            Assert.Equal(734.4, Funding.Instance.Funds, 3);
            Run("vessel move 0 30");
            Run("frames 30");
            Run("click Recharge EC");
            // 150 EC at the default price of 0.01 costs 1.5 Funds, which takes the balance from
            // 734.4 to 732.9.
            Assert.Contains("Added 150 EC. Paid 1.5 Funds.", Shown("Kerbin Services"));
            Assert.Equal(732.9, Funding.Instance.Funds, 3);
            // After both fills, every resource on the vessel is at its maximum.
            Assert.All(FlightGlobals.ActiveVessel.parts.SelectMany(p => p.Resources), r => Assert.Equal(r.maxAmount, r.amount));
        }

        [Fact]
        public void V3_WeighbridgeShowsTheMassOnlyOnTheDeck()
        {
            string bridge = Place("Services", "Weighbridge");
            Run("vessel move 20 7");
            Run("pick " + bridge);
            Run("frames 30");
            Assert.Contains("Drive onto the weighbridge.", Shown("Kerbin Services"));
            // Off the deck the mass line is not shown at all.
            Assert.DoesNotContain("Total vessel mass", Shown("Kerbin Services"));
            Run("vessel move 0 -5");
            Run("frames 30");
            Assert.Contains("Total vessel mass: 3.600 t", Shown("Kerbin Services"));
        }

        [Fact]
        public void V4_PriceSettingsChangeThePriceShownAndCharged()
        {
            Place("Services", "Charger");
            Run("vessel move 12 0");
            Run("setting ServiceSettings ElectricChargePrice 0.1");
            Run("key alt+j");
            Run("frames 30");
            // At 0.1 per unit, the 150 EC fill quoted here costs 15 Funds.
            Assert.Contains("Fill price: 15 Funds", Shown("Kerbin Services"));
            Run("setting ServiceSettings ChargeCareerFunds false");
            // With career charging off, the quote changes to no charge and the recharge below
            // leaves Funds unchanged.
            Assert.Contains("No charge.", Shown("Kerbin Services"));
            double before = Funding.Instance.Funds;
            Run("click Recharge EC");
            Assert.Equal(before, Funding.Instance.Funds);
            Assert.Contains("Added 150 EC.", Shown("Kerbin Services"));
        }

        [Theory]
        [InlineData(true, true, true, 10d, true)]
        [InlineData(false, true, true, 10d, false)]
        [InlineData(true, false, true, 10d, false)]
        [InlineData(true, true, false, 10d, false)]
        [InlineData(true, true, true, 0d, false)]
        public void PaymentRequiredOnlyInCareerWithSettingPlazaAndFee(bool career, bool global, bool plaza, double fee, bool required)
        {
            // Payment is required only when the game is a career, the global setting and the plaza
            // switch are on, and the fee is above zero. Any false flag or a zero fee makes passage
            // free.
            Assert.Equal(required, TollPassage.PaymentRequired(career, global, plaza, fee));
            // A fresh permit is unpaid, so the barrier opens exactly when no payment is required.
            Assert.Equal(required, !TollBarrier.ShouldOpen(TollPassage.PaymentRequired(career, global, plaza, fee), new TollPermit()));
            double debited = 0;
            // Charge takes the global and plaza switches already combined. On Paid it calls the
            // debit callback with the negative fee, for example -10 for a fee of 10.
            TollPayment result = TollPassage.Charge(career, global && plaza, fee, 100d, d => debited += d);
            Assert.Equal(required ? TollPayment.Paid : TollPayment.Free, result);
            Assert.Equal(required ? -fee : 0d, debited);
        }

        [Theory]
        [InlineData(double.NaN, 100d, "Unavailable")]
        [InlineData(-5d, 100d, "Unavailable")]
        [InlineData(1000001d, 2000000d, "Unavailable")]
        [InlineData(10d, double.NaN, "Unavailable")]
        [InlineData(10d, 9.99d, "Insufficient")]
        [InlineData(10d, 10d, "Paid")]
        public void ChargeRefusesBadFeesAndBalancesWithoutDebit(double fee, double balance, string result)
        {
            // The expected result is given as a string because the attribute argument names the
            // enum member.
            TollPayment expected = (TollPayment)Enum.Parse(typeof(TollPayment), result);
            double debited = 0;
            // A NaN fee, a negative fee, a fee above a million, or a NaN balance gives
            // Unavailable. A balance of 9.99 against 10 gives Insufficient. A balance equal to the
            // fee pays. Only Paid calls the debit.
            Assert.Equal(expected, TollPassage.Charge(true, true, fee, balance, d => debited += d));
            Assert.Equal(expected == TollPayment.Paid ? -fee : 0d, debited);
        }

        [Theory]
        [InlineData(0d, true)]
        [InlineData(1000000d, true)]
        [InlineData(1000000.01d, false)]
        [InlineData(-0.01d, false)]
        [InlineData(double.NaN, false)]
        [InlineData(double.PositiveInfinity, false)]
        public void ValidFeeIsZeroToAMillion(double fee, bool valid) => Assert.Equal(valid, TollPassage.ValidFee(fee));

        [Fact]
        public void LoadKeepsWellFormedTicketsAndSettingsAndDropsTheRest()
        {
            string vessel = Guid.NewGuid().ToString();
            ConfigNode road = new ConfigNode("ROAD");
            road.AddValue("TollEnabled", "maybe");
            road.AddValue("TollCost", "-4");
            // Of these lanes only "-1:0" and "1:2" survive. A side must be -1 or 1 and a lane 0 to
            // 2, so "0:1", "2:0", "1:3", "-1:-1", "1" and "a:b" are dropped.
            foreach (string lane in new[] { "-1:0", "1:2", "0:1", "2:0", "1:3", "-1:-1", "1", "a:b" })
            {
                ConfigNode ticket = road.AddNode("TOLL_TICKET");
                ticket.AddValue("lane", lane); ticket.AddValue("vessel", vessel);
            }
            ConfigNode bad = road.AddNode("TOLL_TICKET");
            // A well-formed lane is still dropped when its vessel value is not a GUID.
            bad.AddValue("lane", "1:1"); bad.AddValue("vessel", "not a guid");
            RoadState state = RoadState.Load(road);
            Assert.Equal(new[] { "-1:0", "1:2" }, state.TollTickets.Keys.OrderBy(k => k));
            Assert.All(state.TollTickets.Values, v => Assert.Equal(vessel, v));
            // An unreadable flag loads as false, while a node without the value loads as true, as
            // the last assert shows.
            Assert.False(state.TollEnabled);
            // A negative cost is replaced by the default of 10.
            Assert.Equal(10d, state.TollCost);
            RoadState saved = RoadState.Load(new RoadState { TollEnabled = false, TollCost = 2.5 }.Save());
            Assert.Equal(2.5, saved.TollCost);
            Assert.False(saved.TollEnabled);
            Assert.True(RoadState.Load(new ConfigNode("ROAD")).TollEnabled);
        }

        [Fact]
        public void LanesSpanSevenUnitsAndApproachesLieBeforeEachBarrier()
        {
            // Over a width of 23 with three lanes, the lanes run 0.22–9, 9–16 and 16–23: seven
            // units each, except that the first starts at 0.22. A single lane over 12 runs
            // 0.22–12.
            Assert.Equal(new Vector2(0.22f, 9f), TollBarrier.Span(0, 3, 23f));
            Assert.Equal(new Vector2(9f, 16f), TollBarrier.Span(1, 3, 23f));
            Assert.Equal(new Vector2(16f, 23f), TollBarrier.Span(2, 3, 23f));
            Assert.Equal(new Vector2(0.22f, 12f), TollBarrier.Span(0, 1, 12f));
            // For side -1, the approach covers z from 39 to 74 inclusive on the negative-x half. A
            // height of 8 still counts, and a point at x 4 lies on the other side.
            Assert.True(TollBarrier.InApproach(new Vector3(-4f, 0f, 39f), -1, 0.22f, 9f));
            Assert.True(TollBarrier.InApproach(new Vector3(-4f, 8f, 74f), -1, 0.22f, 9f));
            Assert.False(TollBarrier.InApproach(new Vector3(-4f, 0f, 38.9f), -1, 0.22f, 9f));
            Assert.False(TollBarrier.InApproach(new Vector3(-4f, 0f, 74.1f), -1, 0.22f, 9f));
            Assert.False(TollBarrier.InApproach(new Vector3(4f, 0f, 50f), -1, 0.22f, 9f));
            // For side 1, the approach covers z from 66 to 101. A height of -0.5 counts but -0.6
            // does not, and x 9.1 is past the lane's end at 9. A NaN coordinate is never in an
            // approach.
            Assert.True(TollBarrier.InApproach(new Vector3(4f, -0.5f, 66f), 1, 0.22f, 9f));
            Assert.True(TollBarrier.InApproach(new Vector3(4f, 0f, 101f), 1, 0.22f, 9f));
            Assert.False(TollBarrier.InApproach(new Vector3(4f, 0f, 65.9f), 1, 0.22f, 9f));
            Assert.False(TollBarrier.InApproach(new Vector3(4f, -0.6f, 80f), 1, 0.22f, 9f));
            Assert.False(TollBarrier.InApproach(new Vector3(9.1f, 0f, 80f), 1, 0.22f, 9f));
            Assert.False(TollBarrier.InApproach(new Vector3(float.NaN, 0f, 80f), 1, 0.22f, 9f));
        }

        [Fact]
        public void PermitBelongsToOneVesselAndLapsesOutsideThePlazaBand()
        {
            Guid mine = Guid.NewGuid(), other = Guid.NewGuid();
            TollPermit permit = new TollPermit();
            Assert.True(permit.Purchase(mine, true, true, 10d, 100d, d => { }, out TollPayment paid));
            Assert.Equal(TollPayment.Paid, paid);
            // Once one vessel holds the permit, another vessel's purchase is refused without a
            // charge. The callback throws if it is called.
            Assert.False(permit.Purchase(other, true, true, 10d, 100d, d => throw new InvalidOperationException("charged twice"), out _));
            // On side -1 the permit holds up to 96 and lapses past it. On side 1, after Restore
            // re-grants it without payment, it holds down to 44 and lapses below it.
            permit.Observe(96f, -1); Assert.True(permit.Paid);
            permit.Observe(96.1f, -1); Assert.False(permit.Paid);
            permit.Restore(mine);
            permit.Observe(44f, 1); Assert.True(permit.Paid);
            permit.Observe(43.9f, 1); Assert.False(permit.Paid);
        }

        [Fact]
        public void ServicePurchaseChargesOnlyWhatWasDelivered()
        {
            double balance = 1000;
            Action<double> bank = d => balance += d;
            // The delivery callback caps index 0 at 30 of the 50 requested. The charge covers only
            // what was delivered: 30×2 + 10×1 = 70, which takes the balance from 1000 to 930.
            double[] added = ServicePayments.Purchase(new[] { 50d, 10d }, new[] { 2d, 1d }, balance, bank, (i, limit) => i == 0 ? 30d : limit, out double charged);
            Assert.Equal(new[] { 30d, 10d }, added);
            Assert.Equal(70d, charged);
            Assert.Equal(930d, balance);
            // Delivering more than the limit throws before any debit.
            Assert.Throws<InvalidOperationException>(() => ServicePayments.Purchase(new[] { 50d }, new[] { 2d }, balance, bank, (i, limit) => limit + 1, out _));
            Assert.Equal(930d, balance);
            // A balance of 99 cannot cover 50×2 = 100, so the purchase throws and nothing is
            // debited.
            Assert.Throws<InvalidOperationException>(() => ServicePayments.Purchase(new[] { 50d }, new[] { 2d }, 99d, bank, (i, limit) => limit, out _));
            Assert.Equal(930d, balance);
            // At a price of zero, a NaN balance and a null bank are not used, and the full 5 is
            // delivered.
            Assert.Equal(new[] { 5d }, ServicePayments.Purchase(new[] { 5d }, new[] { 0d }, double.NaN, null, (i, limit) => limit, out _));
            // Quote rejects a negative price with InvalidOperationException, and price and amount
            // arrays of different lengths with ArgumentException.
            Assert.Throws<InvalidOperationException>(() => ServicePayments.Quote(new[] { 1d }, new[] { -1d }));
            Assert.Throws<ArgumentException>(() => ServicePayments.Quote(new[] { 1d, 1d }, new[] { 1d }));
        }

        [Fact]
        public void ServicesNeedFifteenMetresAndTheWeighbridgeDeck()
        {
            // Range is 0 to 15 inclusive. 15.01, negative, NaN and infinite distances fail.
            Assert.True(ServiceResources.InRange(15d));
            Assert.True(ServiceResources.InRange(0d));
            foreach (double d in new[] { 15.01d, -1d, double.NaN, double.PositiveInfinity }) Assert.False(ServiceResources.InRange(d));
            // The deck accepts |x| up to 3, |z| up to 6 and heights from 1 to 3.12 in these
            // checks. It rejects x 3.1, z -6.1, y 3.2, y -2.9 and NaN.
            Assert.True(ServiceWeighbridge.OnPlatform(new Vector3(2f, 1f, -5f)));
            Assert.True(ServiceWeighbridge.OnPlatform(new Vector3(-3f, 3.12f, 6f)));
            foreach (Vector3 p in new[] { new Vector3(3.1f, 0f, 0f), new Vector3(0f, 0f, -6.1f), new Vector3(0f, 3.2f, 0f), new Vector3(0f, -2.9f, 0f), new Vector3(float.NaN, 0f, 0f) })
                Assert.False(ServiceWeighbridge.OnPlatform(p));
        }
    }
}
