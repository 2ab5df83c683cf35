/*
 * Decides from distance, with hysteresis, and from material and object names which road detail
 * counts as far or as cosmetic.
 */
namespace KerbinHighways {
    static class DetailPolicy {
        /// <summary>
        /// A far object stays far until it comes within 500 m, but a near one turns far only beyond
        /// 650 m, so at 600 m (360000) the result keeps the current state.
        /// </summary>
        internal static bool Far(bool current, float distanceSquared) =>
            distanceSquared > (current ? 500f * 500f : 650f * 650f);

        internal static bool Cosmetic(string material, string objectName) {
            if (string.IsNullOrEmpty(material) || string.IsNullOrEmpty(objectName)) return false;
            if (MeshDetail.ExactDeck(objectName)) return false;
            foreach (var structural in new[] { "Asphalt", "Paint", "Verge", "Sign", "Lamp" })
                if (material.StartsWith(structural, System.StringComparison.Ordinal)) return false;
            return !objectName.StartsWith("KH_", System.StringComparison.Ordinal) && objectName != "SignFace" && objectName != "LampLens";
        }
    }
}
