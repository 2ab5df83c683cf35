/*
 * Due returns true on first use, right after Request, or once 0.2 units of now have passed since
 * the last true.
 */
using UnityEngine;

namespace KerbinHighways
{
    internal sealed class RefreshGate
    {
        private bool requested = true;
        private float next;

        internal void Request()
        {
            requested = true;
        }

        internal bool Due(float now)
        {
            if (!requested && now < next)
                return false;
            requested = false; next = now + 0.2f; return true;
        }
    }
}
