// Stand-in for the BurstPQS mod: only the adapter surface KerbinHighways looks up by name (RoadTool.cs).
using System;
using System.Collections.Generic;

namespace BurstPQS
{
    public abstract class BatchPQSMod
    {
        public static readonly Dictionary<Type, Type> Registered = new Dictionary<Type, Type>();

        public static void RegisterBatchPQSMod(Type batchMod, Type pqsMod)
        {
            if (!typeof(BatchPQSMod).IsAssignableFrom(batchMod)) throw new ArgumentException(batchMod + " is not a BatchPQSMod.");
            Registered[pqsMod] = batchMod;
        }

        public virtual void OnSetup() { }
    }

    public abstract class BatchPQSMod<T> : BatchPQSMod where T : PQSMod
    {
        protected readonly T mod;

        protected BatchPQSMod(T mod) { this.mod = mod; }
    }
}
