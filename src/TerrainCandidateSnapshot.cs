/*
 * Caches one captured array per owner and revision and recaptures when either differs or nothing
 * is held; the fields change only after capture returns, and Clear forces the next recapture.
 */
using UnityEngine;
using System;
using KerbalKonstructs;
using KerbalKonstructs.Core;
namespace KerbinHighways
{
    internal sealed class TerrainCandidateSnapshot<T>
    {
        object owner;
        long revision;
        T[] values;
        internal T[] Get(object body, long current, Func<T[]> capture)
        {
            if (values == null || body != owner || revision != current)
            {
                var captured = capture();
                owner = body; revision = current; values = captured;
            }
            return values;
        }
        internal void Clear() { owner = null; values = null; }
    }
}
