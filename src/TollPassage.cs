/*
 * Holds the fee and charging rules that the barrier and window code share, plus the per-game
 * switch that enables career toll payments.
 */
using System;
using UnityEngine;

namespace KerbinHighways
{
    internal static class TollPassage
    {
        internal static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        internal static bool ValidFee(double value) { return Finite(value) && value >= 0d && value <= 1000000d; }
        internal static bool PaymentRequired(bool career, bool global, bool plaza, double fee) { return career && global && plaza && fee != 0d; }
        internal static bool ValidPoint(Vector3 p) { return Finite(p.x) && Finite(p.y) && Finite(p.z); }
        /// <summary>
        /// The checks run in a fixed order: Free, then Unavailable, then Insufficient. The debit
        /// gets the fee negated. With a fee of 10 and a balance of 25 it receives -10 and returns
        /// Paid; with a balance of 5 nothing is debited and the result is Insufficient.
        /// </summary>
        internal static TollPayment Charge(bool career, bool enabled, double fee, double balance, Action<double> debit)
        {
            if (!career || !enabled || fee == 0d) return TollPayment.Free;
            if (!ValidFee(fee) || !Finite(balance) || debit == null) return TollPayment.Unavailable;
            if (balance < fee) return TollPayment.Insufficient;
            debit(-fee); return TollPayment.Paid;
        }
    }

    public sealed class TollSettings : GameParameters.CustomParameterNode
    {
        public override string Title { get { return "Toll payments"; } }
        public override GameParameters.GameMode GameMode { get { return GameParameters.GameMode.ANY; } }
        public override string Section { get { return "Kerbin Highways"; } }
        public override string DisplaySection { get { return "Kerbin Highways"; } }
        public override int SectionOrder { get { return 1; } }
        public override bool HasPresets { get { return false; } }
        /// <summary>
        /// Off by default, so every barrier stays open until payments are enabled for the current
        /// game.
        /// </summary>
        [GameParameters.CustomParameterUI("Require toll payments", toolTip = "Career toll barriers require payment. Zero-price and disabled plazas remain open.")]
        public bool RequirePayments = false;
    }
}
