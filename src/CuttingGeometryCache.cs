/*
 * Caches refined cutting meshes at two levels: an in-memory least-recently-used table, and gzip
 * files in an optional directory that background tasks write. Key hashes everything that affects a
 * result, including the earthwork segments near the mesh. Build and Prepare check memory first,
 * then disk, and only then run the refinement. A computed result goes through Store, which keeps
 * it in memory and queues a disk write; Store blocks while the queue is full. Drain tasks write
 * each file atomically and trim the directory from time to time. Retire empties memory and stops
 * later lookups and writes, and Flush waits for queued writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
namespace KerbinHighways{internal sealed class CuttingGeometryCache{
/// <summary>
/// Keeping the lru node in the entry lets a hit or an eviction unlink it in constant time.
/// </summary>
private sealed class Entry{internal CuttingRefinement.Output Value;internal long Bytes;internal LinkedListNode<string> Node;}
/// <summary>
/// EntryLimit caps three things: the estimated size of a cached value, the length of a serialized
/// payload and the payload length read back from disk.
/// </summary>
private const int Magic=0x4B484331; internal const long MemoryLimit=128L*1024*1024,DiskLimit=512L*1024*1024;const int EntryLimit=64*1024*1024;
private readonly object gate=new object(); private readonly string directory; private readonly Dictionary<string,Entry> entries=new Dictionary<string,Entry>();
private readonly LinkedList<string> lru=new LinkedList<string>(); private readonly Queue<Write> writes=new Queue<Write>(); private long bytes,pendingBytes;
/// <summary>
/// The Interlocked statistics counters are Hits, DiskHits, Misses, Invalid and Forced. The flag
/// writing stays true while drain tasks run, and written counts finished writes so the directory is
/// trimmed at intervals.
/// </summary>
private bool writing; private volatile bool retired; private int activeWriters; private Task writer; private int written; internal long Hits,DiskHits,Misses,Invalid,Forced;
/// <summary>
/// PulseAll wakes any Store blocked on back-pressure so it sees retired and returns. Writes already
/// queued still drain.
/// </summary>
internal CuttingGeometryCache(string directory){this.directory=directory;} internal void Retire(){lock(gate){retired=true;entries.Clear();lru.Clear();bytes=0;Monitor.PulseAll(gate);}}
private static void V(BinaryWriter w,Vector3d v){w.Write(v.x);w.Write(v.y);w.Write(v.z);}
private static void Floats(BinaryWriter w,Vector3[] values){w.Write(values.Length);foreach(Vector3 c in values){w.Write(c.x);w.Write(c.y);w.Write(c.z);}}
private static void Floats(BinaryWriter w,Vector4[] values){w.Write(values.Length);foreach(Vector4 c in values){w.Write(c.x);w.Write(c.y);w.Write(c.z);w.Write(c.w);}}
private static void Floats(BinaryWriter w,Vector2[] values){w.Write(values.Length);foreach(Vector2 c in values){w.Write(c.x);w.Write(c.y);}}
private static void Colours(BinaryWriter w,Color[] values){w.Write(values.Length);foreach(Color c in values){w.Write(c.r);w.Write(c.g);w.Write(c.b);w.Write(c.a);}}
private static void Ints(BinaryWriter w,int[] values){w.Write(values.Length);foreach(int c in values)w.Write(c);}
internal static string Key(CuttingRefinement.Input input,EarthworkField field)
{EarthworkRegion ignored;return Key(input,field,out ignored);}
/// <summary>
/// Writing each array's length before its items keeps different inputs from hashing the same bytes.
/// The returned region is the projected bounds padded by 4 on each axis.
/// </summary>
internal static string Key(CuttingRefinement.Input input,EarthworkField field,out EarthworkRegion region){using(MemoryStream stream=new MemoryStream())using(BinaryWriter w=new BinaryWriter(stream))
{w.Write("KH cutting geometry v2");w.Write("0.6.4.0");w.Write(input.Radius);V(w,input.Origin);V(w,input.X);V(w,input.Y);V(w,input.Z);
Floats(w,input.Vertices);Floats(w,input.Normals);Floats(w,input.Tangents);Colours(w,input.Colours);foreach(Vector2[] uv in input.UV)Floats(w,uv);Ints(w,input.Triangles);
// Setting max to -min starts it at -MaxValue, so the first vertex sets both bounds.
Vector3d min=new Vector3d(double.MaxValue,double.MaxValue,double.MaxValue),max=-min;
// Each local vertex goes to world space through Origin and the X, Y, Z axes. It is then scaled
// onto the sphere of Radius, and the bounds are taken over these surface points.
foreach(Vector3 c in input.Vertices){Vector3d v=input.Origin+input.X*c.x+input.Y*c.y+input.Z*c.z,s=v.normalized*input.Radius;
min=new Vector3d(Math.Min(min.x,s.x),Math.Min(min.y,s.y),Math.Min(min.z,s.z));max=new Vector3d(Math.Max(max.x,s.x),Math.Max(max.y,s.y),Math.Max(max.z,s.z));}
Vector3d pad=Vector3d.one*4;region=new EarthworkRegion{Min=min-pad,Max=max+pad};
// The query uses the unpadded bounds plus both margins. Every field of every segment found goes
// into the hash, so editing a nearby segment changes the key.
EarthSegment[] local=field.Query(new EarthworkRegion{Min=min,Max=max},EarthworkField.EffectMargin+EarthworkField.RefinementMargin);w.Write(local.Length);foreach(EarthSegment r in local){V(w,r.A);V(w,r.B);w.Write(r.HeightA);w.Write(r.HeightB);w.Write(r.Width);w.Write(r.EndWidth);w.Write(r.BankA);w.Write(r.BankB);w.Write(r.RoundStart);w.Write(r.RoundEnd);w.Write(r.CutOnly);w.Write(r.Concrete);}
// GetBuffer is bounded by Length so only written bytes are hashed. The result is always 64
// lowercase hex characters, the shape TryGet checks before it deletes a file.
w.Flush();using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream.GetBuffer(),0,(int)stream.Length)).Replace("-","").ToLowerInvariant();}}
/// <summary>
/// Setting force skips the lookup, and the following Store replaces any existing file. Cancellation
/// is checked after a hit and after the build, so a cancelled caller gets no result, although the
/// built result is still stored.
/// </summary>
internal CuttingRefinement.Output Build(CuttingRefinement.Input input,EarthworkField field,CancellationToken cancel,bool force=false,string knownKey=null,Action<string> progress=null)
{cancel.ThrowIfCancellationRequested();if(retired)throw new OperationCanceledException("Terrain cache was reset.");string key=knownKey??Key(input,field);
if(progress!=null)progress("reading full cache");if(force)Interlocked.Increment(ref Forced);CuttingRefinement.Output value;
if(!force&&TryGet(key,out value)){cancel.ThrowIfCancellationRequested();return value;}Interlocked.Increment(ref Misses);
value=CuttingRefinement.Build(input,field,cancel,progress);cancel.ThrowIfCancellationRequested();if(progress!=null)progress("saving full cache");Store(key,value,force,cancel);return value;}
/// <summary>
/// Works like Build, but a hit comes back marked Final. Only a Final result from Initial is stored,
/// so intermediate meshes are never cached.
/// </summary>
internal CuttingRefinement.Prepared Prepare(CuttingRefinement.Input input,EarthworkField field,CancellationToken cancel,bool force=false,string knownKey=null,Action<string> progress=null)
{cancel.ThrowIfCancellationRequested();if(retired)throw new OperationCanceledException("Terrain cache was reset.");string key=knownKey??Key(input,field);
if(progress!=null)progress("reading full cache");if(force)Interlocked.Increment(ref Forced);CuttingRefinement.Output value;
if(!force&&TryGet(key,out value)){cancel.ThrowIfCancellationRequested();return new CuttingRefinement.Prepared{Mesh=value,Final=true};}
Interlocked.Increment(ref Misses);CuttingRefinement.Prepared prepared=CuttingRefinement.Initial(input,field,cancel,progress);
cancel.ThrowIfCancellationRequested();
if(prepared.Final){if(progress!=null)progress("saving full cache");Store(key,prepared.Mesh,force,cancel);}
return prepared;}
/// <summary>
/// The estimate charges 88 bytes per vertex (22 floats: position, normal, tangent, colour and four
/// UV pairs) and 4 per index. For example, 1000 vertices, 3000 triangle indices, 600 concrete
/// indices and shared natural triangles give 512+88000+14400=102912.
/// </summary>
private static long Size(CuttingRefinement.Output value){return value==null?512:512+(long)value.Vertices.Length*88+4L*(value.Triangles.Length+value.ConcreteTriangles.Length
+(value.Triangles==value.NaturalTriangles?0:value.NaturalTriangles.Length));}
/// <summary>
/// An existing entry for the key is unlinked and its bytes subtracted first, so the total stays
/// exact.
/// </summary>
private void Remember(string key,CuttingRefinement.Output value){long size=Size(value);if(size>EntryLimit)return;lock(gate){if(retired)return;Entry old;if(entries.TryGetValue(key,out old)){lru.Remove(old.Node);bytes-=old.Bytes;entries.Remove(key);}
Entry fresh=new Entry{Value=value,Bytes=size,Node=lru.AddFirst(key)};entries.Add(key,fresh);bytes+=size;
// Eviction starts at the tail until the cache holds at most 128 MiB and 1024 entries. The new
// entry is at the head and is at most 64 MiB, so it is never evicted here.
while((bytes>MemoryLimit||entries.Count>1024)&&lru.Last!=null){Entry evicted=entries[lru.Last.Value];entries.Remove(lru.Last.Value);lru.RemoveLast();bytes-=evicted.Bytes;}}}
internal bool TryGet(string key,out CuttingRefinement.Output value)
{if(retired){value=null;return false;}
// A hit moves the entry to the head of lru.
lock(gate){Entry found;if(entries.TryGetValue(key,out found)){lru.Remove(found.Node);lru.AddFirst(found.Node);value=found.Value;Interlocked.Increment(ref Hits);return true;}}
value=null;if(string.IsNullOrEmpty(directory))return false;
try{string path=Path.Combine(directory,key+".khc");if(!File.Exists(path))return false;using(FileStream file=File.OpenRead(path))using(BinaryReader reader=new BinaryReader(file)){
// File layout: magic, key, payload length, the SHA-256 of the uncompressed payload, then the gzip
// data. A file whose stored key differs is rejected.
if(reader.ReadInt32()!=Magic||reader.ReadString()!=key)throw new InvalidDataException();int length=reader.ReadInt32();if(length<1||length>EntryLimit)throw new InvalidDataException();
// The gzip stream leaves the file open. The loop repeats because Read may return fewer bytes than
// asked.
byte[] hash=reader.ReadBytes(32),raw=new byte[length];int count=0,read;using(GZipStream gzip=new GZipStream(file,CompressionMode.Decompress,true)){while(count<length&&(read=gzip.Read(raw,count,length-count))>0)count+=read;
// The stream must yield exactly length bytes with nothing after them, and the hash must match.
if(count!=length||gzip.ReadByte()!=-1)throw new InvalidDataException();}using(SHA256 sha=SHA256.Create())if(!sha.ComputeHash(raw).SequenceEqual(hash))throw new InvalidDataException();
// Read must consume the whole payload, or the file counts as invalid.
using(MemoryStream stream=new MemoryStream(raw))using(BinaryReader r=new BinaryReader(stream)){value=Read(r);if(stream.Position!=stream.Length)throw new InvalidDataException();}}
// A disk hit is copied into memory. On a failure the file is deleted only when the key has the
// 64-hex shape Key produces.
Remember(key,value);Interlocked.Increment(ref DiskHits);return true;}catch(Exception ex)when(ex is IOException||ex is InvalidDataException||ex is FormatException
||ex is UnauthorizedAccessException||ex is ArgumentException||ex is OverflowException){Interlocked.Increment(ref Invalid);value=null;if(key.Length==64&&key.All(c=>c>='0'&&c<='9'||c>='a'&&c<='f'))try{File.Delete(Path.Combine(directory,key+".khc"));}catch(IOException){}catch(UnauthorizedAccessException){}return false;}}
internal void Store(string key,CuttingRefinement.Output value,bool replace=false,CancellationToken cancel=default(CancellationToken))
{long size=Size(value);if(size>EntryLimit)return;
Remember(key,value);if(string.IsNullOrEmpty(directory))return;
// Waits while 16 writes are queued or pending bytes would pass 32 MiB, but a write is always
// admitted when nothing is pending. The 100 ms timeout rechecks cancellation and retire even
// without a pulse.
lock(gate){while(writes.Count>=16||(pendingBytes>0&&pendingBytes+size>32L*1024*1024)){if(retired)return;cancel.ThrowIfCancellationRequested();Monitor.Wait(gate,100);}
cancel.ThrowIfCancellationRequested();if(retired)return;
// The first enqueue starts ProcessorCount-2 drain tasks, clamped to between 1 and 2: 8 cores give
// 2 and 2 cores give 1. Later enqueues are picked up by the running tasks.
writes.Enqueue(new Write{Key=key,Value=value,Bytes=size,Replace=replace});pendingBytes+=size;if(!writing){writing=true;activeWriters=Math.Max(1,Math.Min(2,Environment.ProcessorCount-2));Task[] tasks=new Task[activeWriters];
for(int index=0;index<tasks.Length;index++)tasks[index]=Task.Factory.StartNew(Drain,CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
writer=Task.WhenAll(tasks);}}}
private void Drain()
{while(true)
{Write next;
// Drains exit under the same lock that Store enqueues under. So either a running drain takes a new
// write, or writing is already false and Store starts new tasks.
lock(gate){if(writes.Count==0){activeWriters--;if(activeWriters==0)writing=false;break;}next=writes.Dequeue();}
string temp=null;try{Directory.CreateDirectory(directory);string target=Path.Combine(directory,next.Key+".khc");
// An existing file is kept unless Replace is set. Continue still runs finally, which releases
// pendingBytes.
if(File.Exists(target)&&!next.Replace)continue;
using(MemoryStream raw=new MemoryStream()){using(BinaryWriter buffer=new BinaryWriter(raw,System.Text.Encoding.UTF8,true))WritePayload(buffer,next.Value);
if(raw.Length>EntryLimit)continue;
// The file is written under a unique temporary name and then moved, so readers never open a
// partial file.
temp=target+"."+Guid.NewGuid().ToString("N")+".tmp";using(FileStream file=File.Create(temp))
using(BinaryWriter writer=new BinaryWriter(file)){writer.Write(Magic);writer.Write(next.Key);writer.Write((int)raw.Length);using(SHA256 sha=SHA256.Create())writer.Write(sha.ComputeHash(raw.GetBuffer(),0,(int)raw.Length));
// The header is flushed before the gzip stream appends after it on the same file.
writer.Flush();using(GZipStream compress=new GZipStream(file,CompressionLevel.Fastest,true))compress.Write(raw.GetBuffer(),0,(int)raw.Length);}
if(next.Replace&&File.Exists(target)){File.Replace(temp,target,null);temp=null;}
else{try{File.Move(temp,target);temp=null;}catch(IOException){if(!File.Exists(target))throw;}}}
// On the 1st, 33rd, 65th and later finished writes, the oldest files by write time are deleted
// until at most 512 MiB and 2048 files remain.
if(Interlocked.Increment(ref written)%32==1){FileInfo[] files=new DirectoryInfo(directory).GetFiles("*.khc").OrderBy(f=>f.LastWriteTimeUtc).ToArray();long total=files.Sum(f=>f.Length);int count=files.Length;
foreach(FileInfo file in files){if(total<=DiskLimit&&count<=2048)break;total-=file.Length;count--;file.Delete();}}
}catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException){Interlocked.Increment(ref Invalid);}
finally{if(temp!=null)try{File.Delete(temp);}catch(IOException){}catch(UnauthorizedAccessException){}
// Releasing the bytes and pulsing lets Store callers blocked on back-pressure continue.
lock(gate){pendingBytes-=next.Bytes;Monitor.PulseAll(gate);}}}}
/// <summary>
/// The task is read under the lock. Writes queued while that batch runs are drained by it, so they
/// are awaited too.
/// </summary>
internal void Flush(){Task task;lock(gate)task=writer;if(task!=null)task.GetAwaiter().GetResult();}
private sealed class Write{internal string Key;internal CuttingRefinement.Output Value;internal long Bytes;internal bool Replace;}
/// <summary>
/// A leading false records a null value. When the shared flag is set the natural triangles are not
/// written twice, and Read restores the same array reference.
/// </summary>
private static void WritePayload(BinaryWriter w,CuttingRefinement.Output value)
{w.Write(value!=null);if(value==null)return;w.Write(value.Lowered);Floats(w,value.Vertices);Floats(w,value.Normals);Floats(w,value.Tangents);Colours(w,value.Colours);
foreach(Vector2[] uv in value.UV)Floats(w,uv);Ints(w,value.Triangles);bool shared=value.Triangles==value.NaturalTriangles;w.Write(shared);
if(!shared)Ints(w,value.NaturalTriangles);Ints(w,value.ConcreteTriangles);}
/// <summary>
/// Each element takes at least 4 bytes, so a count larger than the remaining bytes divided by 4 is
/// rejected before any allocation.
/// </summary>
private static int Count(BinaryReader r,int maximum){int count=r.ReadInt32();if(count<0||count>maximum||count>(r.BaseStream.Length-r.BaseStream.Position)/4)throw new InvalidDataException();return count;}
private static Vector3[] V3(BinaryReader r){Vector3[] values=new Vector3[Count(r,2000000)];for(int i=0;i<values.Length;i++)values[i]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());return values;}
private static Vector4[] V4(BinaryReader r){Vector4[] values=new Vector4[Count(r,2000000)];for(int i=0;i<values.Length;i++)values[i]=new Vector4(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle());return values;}
private static Vector2[] V2(BinaryReader r){Vector2[] values=new Vector2[Count(r,2000000)];for(int i=0;i<values.Length;i++)values[i]=new Vector2(r.ReadSingle(),r.ReadSingle());return values;}
private static Color[] C(BinaryReader r){Color[] values=new Color[Count(r,2000000)];for(int i=0;i<values.Length;i++)values[i]=new Color(r.ReadSingle(),r.ReadSingle(),r.ReadSingle(),r.ReadSingle());return values;}
private static int[] I(BinaryReader r){int[] values=new int[Count(r,12000000)];for(int i=0;i<values.Length;i++)values[i]=r.ReadInt32();return values;}
private static CuttingRefinement.Output Read(BinaryReader r)
{if(!r.ReadBoolean())return null;CuttingRefinement.Output value=new CuttingRefinement.Output{Lowered=r.ReadInt32(),Vertices=V3(r),Normals=V3(r),Tangents=V4(r),Colours=C(r),
UV=new Vector2[][]{V2(r),V2(r),V2(r),V2(r)},Triangles=I(r)};value.NaturalTriangles=r.ReadBoolean()?value.Triangles:I(r);value.ConcreteTriangles=I(r);
// When NaturalTriangles is the same array as Triangles, the length rule leaves room only for an
// empty concrete list.
int n=value.Vertices.Length;if(value.Normals.Length!=n||value.Tangents.Length!=n||value.Colours.Length!=n||value.UV.Any(u=>u.Length!=n)||value.Triangles.Length%3!=0
||value.NaturalTriangles.Length+value.ConcreteTriangles.Length!=value.Triangles.Length||value.Triangles.Any(i=>i<0||i>=n)||value.NaturalTriangles.Any(i=>i<0||i>=n)||value.ConcreteTriangles.Any(i=>i<0||i>=n))throw new InvalidDataException();return value;}
}}
