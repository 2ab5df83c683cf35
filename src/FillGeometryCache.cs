/*
 * Turns a road's segment list into prepared embankment fills, reusing earlier results from an
 * in-memory table or from compressed files on disk before building anew. Build derives an origin
 * from the first segment, hashes the road into a key with Key, and checks memory, then disk
 * through Read and ReadPayload, then builds; new results go to both layers through Remember and
 * Store. Cached fills are kept relative to that origin, and Frame rebases them to the caller's
 * anchor. One lock guards the memory table, its eviction order and the file replacement step, and
 * Retire empties memory, makes later Build calls throw and turns later stores into no-ops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

namespace KerbinHighways
{
    // Caches built embankment geometry in memory and in a size-bounded disk
    // directory whose payloads are checksummed and compressed.
    internal sealed class FillGeometryCache
    {
        /// <summary>
        /// Memory holds at most 128 MiB of estimated size and 256 entries; disk pruning targets 512
        /// MiB of .khf files; one uncompressed payload may not exceed 64 MiB.
        /// </summary>
        private const long MemoryLimit = 128L * 1024 * 1024;
        private const long DiskLimit = 512L * 1024 * 1024;
        private const int PayloadLimit = 64 * 1024 * 1024;
        private readonly string directory;
        private readonly Dictionary<string, PreparedFill[]> memory = new Dictionary<string, PreparedFill[]>();
        /// <summary>
        /// Keys in insertion order; memory hits don't reorder it, so eviction removes the
        /// earliest-stored entries first.
        /// </summary>
        private readonly LinkedList<string> order = new LinkedList<string>();
        /// <summary>
        /// bytes is the running sum of Size over the entries held in memory.
        /// </summary>
        private readonly object gate = new object(); private long bytes;
        /// <summary>
        /// written counts files moved into place and schedules disk pruning; retired is volatile so
        /// Build and Store can see a Retire without taking the lock.
        /// </summary>
        private int written; private volatile bool retired;
        internal long Hits, DiskHits, Misses, Invalid;
        internal FillGeometryCache(string directory) { this.directory = directory; }
        internal void Retire() { lock (gate) { retired = true; memory.Clear(); order.Clear(); bytes = 0; } }
        private static void V(BinaryWriter w, Vector3d v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        /// <summary>
        /// Produces a 64-character lowercase hex SHA-256 of a fixed tag, the anchor and every
        /// segment field that shapes the fill, so any change to those values gives a new key and
        /// file name.
        /// </summary>
        internal static string Key(EarthSegment[] road, Vector3d anchor)
        {
            using (MemoryStream s = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(s))
            {
                w.Write("KH fill geometry v2 stable road frame"); V(w, anchor); w.Write(road.Length);
                foreach (EarthSegment q in road) { V(w, q.A); V(w, q.B);
                    w.Write(q.HeightA); w.Write(q.HeightB); w.Write(q.Width); w.Write(q.EndWidth);
                    w.Write(q.BankA); w.Write(q.BankB); w.Write(q.RoundStart);
                    w.Write(q.RoundEnd); w.Write(q.CutOnly); w.Write(q.Concrete); }
                w.Flush();
                // Only the written bytes are hashed, since GetBuffer can return spare capacity
                // past Length.
                using (SHA256 h = SHA256.Create()) return BitConverter.ToString(
                    h.ComputeHash(s.GetBuffer(), 0, (int)s.Length)).Replace("-", "").ToLowerInvariant();
            }
        }
        /// <summary>
        /// Rough memory estimate: 512 bytes per fill plus 72 per prepared vertex, 12 per geometry
        /// vertex and 4 per triangle or top-face index; for example 300 vertices both ways, 300
        /// indices and 100 top faces give 512 + 21,600 + 3,600 + 1,200 + 400 = 27,312.
        /// </summary>
        private static long Size(PreparedFill[] fills)
        { return fills.Sum(f => 512L + f.Vertices.Length * 72L +
            f.Geometry.Vertices.Count * 12L + f.Geometry.Triangles.Count * 4L + f.Geometry.TopFaces.Count * 4L); }
        private void Remember(string key, PreparedFill[] value)
        {
            // A result larger than the whole memory limit is not kept in memory.
            long size = Size(value); if (size > MemoryLimit) return;
            lock (gate)
            {
                if (retired) return;
                // Replacing a key first removes its old size and order entry so the totals stay
                // exact.
                if (memory.TryGetValue(key, out PreparedFill[] old))
                { bytes -= Size(old); memory.Remove(key); order.Remove(key); }
                // Evicts from the front of order until the new entry fits and fewer than 256
                // entries remain.
                while ((bytes + size > MemoryLimit || memory.Count >= 256) && order.First != null)
                { string oldest = order.First.Value; order.RemoveFirst(); bytes -= Size(memory[oldest]); memory.Remove(oldest); }
                memory.Add(key, value); order.AddLast(key); bytes += size;
            }
        }
        internal PreparedFill[] Build(EarthSegment[] road, Vector3d anchor, CancellationToken cancel, bool force = false)
        {
            cancel.ThrowIfCancellationRequested();
            // After Retire no new work starts; callers see it as a cancellation.
            if (retired) throw new OperationCanceledException("Terrain cache was reset.");
            // The origin is the first segment's start direction scaled by its height, so the key
            // depends only on the road and not the caller's anchor; the road must have at least
            // one segment.
            Vector3d origin = road[0].A.normalized * road[0].HeightA;
            string key = Key(road, origin);
            PreparedFill[] cached;
            if (!force)
            {
                bool found;
                lock (gate) found = memory.TryGetValue(key, out cached);
                // A memory hit is counted and rebased without touching disk.
                if (found) { Interlocked.Increment(ref Hits); return Frame(cached, origin, anchor, cancel); }
                cached = Read(key, cancel);
                // A valid disk file is promoted into memory; a missing or unreadable one falls
                // through to a rebuild.
                if (cached != null) { Remember(key, cached); Interlocked.Increment(ref DiskHits);
                    cancel.ThrowIfCancellationRequested(); return Frame(cached, origin, anchor, cancel); }
            }
            Interlocked.Increment(ref Misses);
            cached = EmbankmentGeometry.Build(road, origin).Select(g => PreparedFill.Build(g, origin, cancel)).ToArray();
            // Cancellation is checked before caching, so an aborted build is neither remembered
            // nor stored.
            cancel.ThrowIfCancellationRequested(); Remember(key, cached); Store(key, cached);
            // The cache holds geometry relative to the road's own origin; the
            // caller receives it rebased to its anchor.
            return Frame(cached, origin, anchor, cancel);
        }
        private static PreparedFill[] Frame(PreparedFill[] fills, Vector3d origin, Vector3d anchor,
            CancellationToken cancel)
        {
            // In the same frame the cached array itself is returned.
            if (origin == anchor) return fills;
            PreparedFill[] copy = null;
            for (int i = 0; i < fills.Length; i++)
            {
                PreparedFill next = fills[i].Rebase(origin, anchor, cancel);
                // The array is cloned only when some fill actually changes; the clone carries the
                // earlier unchanged fills, and the cached array in memory is never written.
                if (copy == null && !ReferenceEquals(next, fills[i]))
                    copy = (PreparedFill[])fills.Clone();
                if (copy != null) copy[i] = next;
            }
            return copy ?? fills;
        }
        private PreparedFill[] Read(string key, CancellationToken cancel)
        {
            // No directory means disk caching is off.
            if (string.IsNullOrEmpty(directory)) return null; string file = Path.Combine(directory, key + ".khf");
            if (!System.IO.File.Exists(file)) return null;
            // Corrupt, truncated or inaccessible files count as Invalid and read as a miss;
            // cancellation still propagates.
            try { using (FileStream s = System.IO.File.OpenRead(file)) return ReadPayload(s, key, cancel); }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is FormatException || e is ArgumentException || e is OverflowException || e is UnauthorizedAccessException)
            { Interlocked.Increment(ref Invalid); return null; }
        }
        /// <summary>
        /// Expected layout: the key as a length-prefixed string, the uncompressed length as Int32,
        /// a 32-byte SHA-256 of the uncompressed data, then a GZip stream of that data.
        /// </summary>
        internal static PreparedFill[] ReadPayload(Stream file, string key, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            using (BinaryReader raw = new BinaryReader(file, Encoding.UTF8, true))
            {
                // A file whose stored key differs from the requested key is rejected.
                if (raw.ReadString() != key) throw new InvalidDataException();
                int length = raw.ReadInt32();
                if (length < 1 || length > PayloadLimit) throw new InvalidDataException();
                byte[] expected = raw.ReadBytes(32), data = new byte[length];
                using (GZipStream zip = new GZipStream(file, CompressionMode.Decompress, true))
                {
                    int got = 0;
                    // Decompresses in chunks of at most 64 KiB, checking cancellation between
                    // them; a stream that ends early stops the loop.
                    while (got < length)
                    {
                        cancel.ThrowIfCancellationRequested();
                        int read = zip.Read(data, got, Math.Min(64 * 1024, length - got));
                        if (read == 0) break; got += read;
                    }
                    // Exactly length bytes must decompress, with nothing after them.
                    if (got != length || zip.ReadByte() != -1) throw new InvalidDataException();
                }
                cancel.ThrowIfCancellationRequested();
                // The checksum is compared before parsing, so data that fails it never reaches the
                // geometry reader.
                using (SHA256 hash = SHA256.Create()) if (!hash.ComputeHash(data).SequenceEqual(expected)) throw new InvalidDataException();
                using (MemoryStream s = new MemoryStream(data)) using (BinaryReader r = new BinaryReader(s))
                {
                    PreparedFill[] result = new PreparedFill[Count(r, 100000)];
                    for (int i = 0; i < result.Length; i++)
                    {
                        cancel.ThrowIfCancellationRequested();
                        // Fields are read in the same order Store writes them.
                        EmbankmentGeometry g = new EmbankmentGeometry { Origin = new Vector3d(r.ReadDouble(), r.ReadDouble(), r.ReadDouble()), Concrete = r.ReadBoolean(), SectionCount = r.ReadInt32() };
                        g.Vertices.AddRange(V3(r, cancel)); g.Triangles.AddRange(Ints(r, cancel)); g.TopFaces.AddRange(Ints(r, cancel));
                        PreparedFill fill = new PreparedFill { Geometry = g, Vertices = V3(r, cancel), Normals = V3(r, cancel), Tangents = new Vector4[Count(r, 2000000, 16)] };
                        for (int t = 0; t < fill.Tangents.Length; t++) { if ((t & 4095) == 0) cancel.ThrowIfCancellationRequested(); fill.Tangents[t] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
                        fill.UV = new Vector2[Count(r, 2000000, 8)];
                        for (int u = 0; u < fill.UV.Length; u++) { if ((u & 4095) == 0) cancel.ThrowIfCancellationRequested(); fill.UV[u] = new Vector2(r.ReadSingle(), r.ReadSingle()); }
                        int count = fill.Vertices.Length;
                        // Each of count vertices belongs to one triangle slot, so count is a
                        // positive multiple of 3 and equals every parallel array and the triangle
                        // list; triangle indices must be in range, and each top face must name the
                        // first index of a triangle.
                        if (count == 0 || count % 3 != 0 || count != g.Vertices.Count ||
                            fill.Normals.Length != count || fill.Tangents.Length != count ||
                            fill.UV.Length != count || g.Triangles.Count != count || g.TopFaces.Count == 0 ||
                            g.Triangles.Any(v => v < 0 || v >= count) ||
                            g.TopFaces.Any(v => v < 0 || v % 3 != 0 || v > g.Triangles.Count - 3))
                            throw new InvalidDataException(); fill.SetBounds();
                        result[i] = fill;
                    }
                    // Leftover bytes mean the payload doesn't match the expected layout.
                    if (s.Position != s.Length) throw new InvalidDataException();
                    return result;
                }
            }
        }
        /// <summary>
        /// Rejects negative counts, counts over max and counts needing more bytes than remain; with
        /// 120 bytes left and 12-byte elements at most 10 are allowed, so a damaged count can't
        /// force a huge allocation.
        /// </summary>
        private static int Count(BinaryReader r, int max, int elementBytes = 1)
        { int n = r.ReadInt32(); if (n < 0 || n > max || n > (r.BaseStream.Length - r.BaseStream.Position) / elementBytes) throw new InvalidDataException(); return n; }
        private static Vector3[] V3(BinaryReader r, CancellationToken cancel)
        { Vector3[] a = new Vector3[Count(r, 2000000, 12)];
          // Cancellation is checked every 4096 elements.
          for (int i = 0; i < a.Length; i++) { if ((i & 4095) == 0) cancel.ThrowIfCancellationRequested();
              a[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); } return a; }
        private static int[] Ints(BinaryReader r, CancellationToken cancel)
        { int[] a = new int[Count(r, 6000000, 4)];
          for (int i = 0; i < a.Length; i++) { if ((i & 4095) == 0) cancel.ThrowIfCancellationRequested();
              a[i] = r.ReadInt32(); } return a; }
        private static void V3(BinaryWriter w, IEnumerable<Vector3> values)
        { ICollection<Vector3> list = values as ICollection<Vector3> ?? values.ToArray(); w.Write(list.Count);
          foreach (Vector3 v in list) { w.Write(v.x); w.Write(v.y); w.Write(v.z); } }
        private static void Ints(BinaryWriter w, ICollection<int> a) { w.Write(a.Count); foreach (int v in a) w.Write(v); }
        /// <summary>
        /// The fills are serialized to memory first so the size limit and checksum are known before
        /// any file is created.
        /// </summary>
        private void Store(string key, PreparedFill[] fills)
        {
            if (retired || string.IsNullOrEmpty(directory)) return; string temporary = null;
            try
            {
                using (MemoryStream raw = new MemoryStream())
                {
                    using (BinaryWriter w = new BinaryWriter(raw, Encoding.UTF8, true))
                    { w.Write(fills.Length); foreach (PreparedFill fill in fills)
                      {
                        EmbankmentGeometry g = fill.Geometry;
                        V(w, g.Origin); w.Write(g.Concrete); w.Write(g.SectionCount);
                        V3(w, g.Vertices); Ints(w, g.Triangles); Ints(w, g.TopFaces);
                        V3(w, fill.Vertices); V3(w, fill.Normals); w.Write(fill.Tangents.Length);
                        foreach (Vector4 t in fill.Tangents) { w.Write(t.x); w.Write(t.y); w.Write(t.z); w.Write(t.w); }
                        w.Write(fill.UV.Length); foreach (Vector2 uv in fill.UV) { w.Write(uv.x); w.Write(uv.y); }
                      }
                    }
                    // Payloads over the read limit are not written, since ReadPayload would reject
                    // them.
                    if (raw.Length > PayloadLimit) return; Directory.CreateDirectory(directory);
                    string path = Path.Combine(directory, key + ".khf");
                    // Writing goes to a uniquely named temporary file, so a partial write never
                    // appears under the final name.
                    temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    using (FileStream file = System.IO.File.Create(temporary))
                    using (BinaryWriter w = new BinaryWriter(file))
                    {
                        w.Write(key); w.Write((int)raw.Length);
                        using (SHA256 hash = SHA256.Create()) w.Write(hash.ComputeHash(raw.GetBuffer(), 0, (int)raw.Length));
                        // The header is flushed before GZip writes to the same stream.
                        w.Flush(); using (GZipStream zip = new GZipStream(file, CompressionLevel.Fastest, true))
                            zip.Write(raw.GetBuffer(), 0, (int)raw.Length);
                    }
                    lock (gate)
                    {
                        // If Retire ran meanwhile the file is not published, and finally removes
                        // the temporary file.
                        if (retired) return;
                        // The existing file is deleted first because File.Move fails when the
                        // target exists.
                        if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                        System.IO.File.Move(temporary, path); temporary = null;
                        // Pruning runs on the first store and then on every 32nd.
                        if ((written++ % 32) == 0)
                        {
                            FileInfo[] all = new DirectoryInfo(directory).GetFiles("*.khf")
                                .OrderBy(f => f.LastWriteTimeUtc).ToArray();
                            long size = all.Sum(f => f.Length);
                            // Deletes the oldest files by write time until the total is at most
                            // 512 MiB.
                            foreach (FileInfo f in all) { if (size <= DiskLimit) break; size -= f.Length; f.Delete(); }
                        }
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            { Interlocked.Increment(ref Invalid); }
            finally { if (temporary != null) { try { System.IO.File.Delete(temporary); }
                catch (IOException) { } catch (UnauthorizedAccessException) { } } }
        }
    }
}
