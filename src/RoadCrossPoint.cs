/*
 * Holds a crossing sample (parameter, point, tangent) and four toll payment outcomes.
 */
using System;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace KerbinHighways {
internal struct RoadCrossPoint {
    internal double U; internal Vector3d Point, Tangent;
}

internal enum TollPayment { Free, Paid, Insufficient, Unavailable }
}
