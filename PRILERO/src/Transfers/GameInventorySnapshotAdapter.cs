/*
 * Turns a live inventory into a transfer snapshot on the game thread. Each inventory gets a
 * binding that maps item objects to Guid handles and keeps an epoch, which rises whenever the
 * SHA-256 of the inventory's native save bytes changes. Each item is range- and size-checked, then
 * saved and reloaded through the game's item serializer and compared with the original. Any
 * failure, or an unverified reader, turns the item into a placeholder. The Try methods map handles
 * and items both ways, and every instance call first checks the thread and disposal.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using PRILERO.Core.Transfers;

namespace PRILERO.Transfers;

/// <summary>
/// Game-thread adapter between live inventories and transfer snapshots; it
/// accepts only item state that the native save format reproduces.
/// </summary>
sealed class GameInventorySnapshotAdapter:IDisposable
{
   internal const string NativeAdapter = "valheim-item-110-exact-1";
   /// <summary>
   /// Largest durability drift accepted after a save and reload: 100.004 against 100 passes
   /// (0.004), while 100.02 against 100 is refused (0.02 &gt; 0.011).
   /// </summary>
   const float DurabilitySaveStep = 0.011f;

   /// <summary>Game-thread-only state. Instances are never shared.</summary>
   sealed class InventoryBinding
   {
      /// <summary>
      /// A fresh Guid per binding, so TryResolve rejects a handle issued under any other binding of
      /// the same inventory.
      /// </summary>
      internal readonly Guid Generation = Guid.NewGuid();
      internal readonly Dictionary<ItemDrop.ItemData,Guid> Handles = [];
      /// <summary>
      /// Bumped by Capture when the fingerprint differs from LastPayload; a SHA-256 hex string
      /// never matches the initial value, so the first capture yields epoch 1.
      /// </summary>
      internal ulong Epoch;
      internal string LastPayload = "";
   }
   readonly Dictionary<Inventory,InventoryBinding> bindings = [];
   /// <summary>
   /// Prototypes for merge classes; the list index becomes the "cN" id, and the list is capped at
   /// 4096 entries.
   /// </summary>
   readonly List<ItemDrop.ItemData> mergeClasses = [];
   /// <summary>
   /// Captured at construction; CheckThread refuses calls from any other thread.
   /// </summary>
   readonly int threadId = Environment.CurrentManagedThreadId;
   bool disposed;

   /// <summary>
   /// Placeholder for a refused item: stack clamped to 1..65535 and maxStack raised to at least
   /// stack. Stack 0 becomes 1, and stack 5 with max 1 gives max 5. The registration embeds the
   /// handle so no two placeholders share an identity. An off-grid item throws here, and because
   /// this runs inside Capture's catch, that exception leaves Capture.
   /// </summary>
   static TransferStack Uncapturable(ItemDrop.ItemData item, Guid handle, int width, int height, bool isProtected)
   {
      int x = item.m_gridPos.x, y = item.m_gridPos.y;
      if(x < 0 || y < 0 || x >= width || y >= height) throw new NotSupportedException("An unreadable item is outside the inventory grid.");
      int stack = Math.Max(1,Math.Min(item.m_stack,ushort.MaxValue));
      int maxStack = Math.Max(stack,Math.Min(item.m_shared?.m_maxStackSize ?? 1,ushort.MaxValue));
      string prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "unknown";
      var identity = new TransferItemIdentity(prefab.Length is > 0 and <=256 ? prefab : "unknown","uncapturable:" + handle.ToString("N"),1,0,0,0,0,"",false,false,Array.Empty<KeyValuePair<string,string>>(),NativeAdapter,Array.Empty<byte>());
      return new TransferStack(handle,x,y,stack,maxStack,identity,isProtected,false);
   }
   /// <summary>
   /// Returns null for unstackable items. Otherwise it returns the first prototype that matches in
   /// both IsSameType directions, or stores item.Clone() as a new one, so the third distinct class
   /// is "c2".
   /// </summary>
   string MergeClass(ItemDrop.ItemData item)
   {
      if(item.m_shared.m_maxStackSize <= 1) return null;
      for(int i=0;i<mergeClasses.Count;i++) if(mergeClasses[i].IsSameType(item) && item.IsSameType(mergeClasses[i])) return "c"+i;
      if(mergeClasses.Count>=4096) return null;
      mergeClasses.Add(item.Clone());
      return "c"+(mergeClasses.Count-1);
   }
   /// <summary>
   /// Captures one inventory as a transfer snapshot. Each item keeps its handle for as long as it
   /// stays in the inventory; an item the native save does not reproduce exactly, or any item
   /// while the native reader is not verified, is kept as an uncapturable placeholder and named
   /// in the result. The epoch moves whenever the inventory's native bytes change.
   /// </summary>
   internal GameInventoryCapture Capture(Inventory inventory,string id,long owner,ushort ownerRevision,Func<ItemDrop.ItemData,string> registration,
      Func<ItemDrop.ItemData,bool> protectedItem,int[] protectedCells,Func<bool> readerOk,bool readFacets)
   {
      CheckThread();
      if(inventory==null) throw new ArgumentNullException(nameof(inventory));
      // Bindings are created lazily and live until Dispose.
      if(!bindings.TryGetValue(inventory,out var binding)) bindings.Add(inventory,binding=new InventoryBinding());
      int width=inventory.GetWidth(),height=inventory.GetHeight();
      // Evaluated once per capture, so every item in one snapshot sees the same reader verdict.
      bool native=readerOk();
      var stacks=new List<TransferStack>();
      var uncapturable=new List<string>();
      var present=new HashSet<ItemDrop.ItemData>();
      foreach(var item in inventory.GetAllItems())
      {
         present.Add(item);
         // An item seen in an earlier capture keeps its earlier handle.
         if(!binding.Handles.TryGetValue(item,out var handle)) binding.Handles.Add(item,handle=Guid.NewGuid());
         bool isProtected=protectedItem(item);
         try
         {
            // Routes every item through the placeholder path while the reader is unverified.
            if(!native) throw new NotSupportedException("The native inventory reader is not verified.");
            var identity=Identity(item,registration(item));
            VerifyNativeRoundtrip(item,identity);
            stacks.Add(new TransferStack(handle,item.m_gridPos.x,item.m_gridPos.y,item.m_stack,item.m_shared.m_maxStackSize,identity,isProtected,true,MergeClass(item)));
         }
         catch(Exception error) when(error is NotSupportedException || error is System.IO.InvalidDataException || error is ArgumentException)
         {
            // Strict UTF-8 counting reports bad text as ArgumentException, which the filter above
            // also catches.
            stacks.Add(Uncapturable(item,handle,width,height,isProtected));
            uncapturable.Add((item.m_dropPrefab ? item.m_dropPrefab.name : "an item")+" x"+item.m_stack);
         }
      }
      // Handles of items that left are forgotten, so they never resolve again.
      foreach(var gone in new List<ItemDrop.ItemData>(binding.Handles.Keys)) if(!present.Contains(gone)) binding.Handles.Remove(gone);
      // The epoch follows the whole inventory's native bytes, not the stack list, so any saved
      // change moves it, even in a placeholder.
      var package=new ZPackage();
      inventory.Save(package);
      string fingerprint=Hash(package.GetArray());
      if(fingerprint!=binding.LastPayload){binding.Epoch++;binding.LastPayload=fingerprint;}
      var stamp=new TransferInventoryStamp(id,binding.Generation,binding.Epoch,0,owner,ownerRevision,fingerprint);
      return new GameInventoryCapture(new TransferInventorySnapshot(stamp,width,height,stacks,protectedCells),uncapturable);
   }
   internal bool TryResolve(Inventory inventory,Guid instanceGeneration,Guid handle,out ItemDrop.ItemData item)
   {
      CheckThread();item=null;
      if(!bindings.TryGetValue(inventory,out var binding) || binding.Generation!=instanceGeneration) return false;
      // Linear scan, and the item must still be in the inventory, not just in the handle map.
      foreach(var pair in binding.Handles) if(pair.Value==handle && inventory.ContainsItem(pair.Key)){item=pair.Key;return true;}
      return false;
   }
   internal bool TryItem(Inventory inventory,Guid handle,out ItemDrop.ItemData item)
   {
      CheckThread();item=null;
      // Resolves against whatever binding is current, without a caller-supplied generation.
      return bindings.TryGetValue(inventory,out var binding) && TryResolve(inventory,binding.Generation,handle,out item);
   }
   internal bool TryHandle(Inventory inventory,ItemDrop.ItemData item,out Guid handle)
   {
      CheckThread();handle=Guid.Empty;
      return item!=null && bindings.TryGetValue(inventory,out var binding) && binding.Handles.TryGetValue(item,out handle);
   }

   internal static TransferItemIdentity Identity(ItemDrop.ItemData item,string registration)
   {
      // Preflight runs first, so bad ranges or oversized text fail before any identity is built.
      PreflightBytes(item);
      return Preflighted(item,registration);
   }
   static TransferItemIdentity Preflighted(ItemDrop.ItemData item,string registration)
   {
      if(string.IsNullOrEmpty(registration) || !item.m_dropPrefab)
         throw new NotSupportedException("Item registration is not currently verified.");
      return new TransferItemIdentity(item.m_dropPrefab.name,registration,item.m_quality,item.m_variant,item.m_worldLevel,item.m_durability,
         item.m_crafterID,item.m_crafterName,item.m_pickedUp,item.m_cheated,item.m_customData,NativeAdapter,Array.Empty<byte>());
   }
   /// <summary>
   /// Throws on invalid sequences such as lone surrogates instead of substituting characters.
   /// </summary>
   static readonly UTF8Encoding StrictUtf8 = new(false,true);
   /// <summary>Serialized-size bound: a fixed allowance plus the actual
   /// UTF-8 length of every string and key/value pair, so the item totals are
   /// known before roundtrip and comparison work on the game thread.</summary>
   static long PreflightBytes(ItemDrop.ItemData item)
   {
      // Only the exact ItemData type is accepted, subclasses included in the refusal, and each
      // field must fit the width the native format gives it.
      if(item==null || item.GetType()!=typeof(ItemDrop.ItemData) || item.m_shared==null || item.m_stack<1 || item.m_stack>ushort.MaxValue ||
         item.m_stack>item.m_shared.m_maxStackSize || item.m_shared.m_maxStackSize<1 || item.m_shared.m_maxStackSize>ushort.MaxValue ||
         item.m_quality<1 || item.m_quality>ushort.MaxValue || item.m_variant<0 || item.m_worldLevel<0 || item.m_worldLevel>byte.MaxValue ||
         item.m_gridPos.x<0 || item.m_gridPos.x>byte.MaxValue || item.m_gridPos.y<0 || item.m_gridPos.y>byte.MaxValue ||
         !float.IsFinite(item.m_durability) || item.m_durability < 0 || item.m_durability*100d > int.MaxValue ||
         item.m_customData==null || item.m_customData.Count>2048)
         throw new NotSupportedException("Item state cannot be represented by the native adapter.");
      // Crafter name "Ana" (3 bytes) plus one pair with a 4-byte key and 2-byte value totals 128 +
      // 3 + 10 + 4 + 2 = 147, well under the 1 MiB cap.
      long total = 128 + TextBytes(item.m_crafterName,16384);
      foreach(var pair in item.m_customData)
         total += 10 + TextBytes(pair.Key,16384)
            + TextBytes(pair.Value,65536);
      if(total>1048576L)
         throw new System.IO.InvalidDataException("Item metadata exceeds its bound.");
      return total;
   }
   static int TextBytes(string value,int maximum)
   {
      // Each UTF-16 char encodes to at least one UTF-8 byte, so a string over the limit in chars
      // is refused before the costlier byte count.
      if(value==null || value.Length>maximum) throw new System.IO.InvalidDataException("Invalid native item text.");
      int bytes = StrictUtf8.GetByteCount(value);
      if(bytes>maximum) throw new System.IO.InvalidDataException("Native item text exceeds its bound.");
      return bytes;
   }
   /// <summary>
   /// Standalone check for one item, using the same preflight and roundtrip as Capture.
   /// </summary>
   internal static void VerifyItem(ItemDrop.ItemData item,string registration)
   {
      VerifyNativeRoundtrip(item,Identity(item,registration));
   }
   static void VerifyNativeRoundtrip(ItemDrop.ItemData item,TransferItemIdentity identity)
   {
      var package = new ZPackage();
      item.Save(package);
      byte[] payload = package.GetArray();
      if(payload.Length>1048576) throw new System.IO.InvalidDataException("Item payload exceeds its bound.");
      var read = new ZPackage(payload);
      var (prefabHash,copy) = ItemDrop.ItemData.Load(read,Version.Item.WritableWeight);
      // The reload must consume every byte and yield the stable hash of the original prefab name.
      if(read.GetPos()!=payload.Length || prefabHash!=StringExtensionMethods.GetStableHashCode(item.m_dropPrefab.name))
         throw new System.IO.InvalidDataException("Native item identity did not round-trip.");
      // Prefab and shared data are taken from the original, so the comparison covers only saved
      // per-item state.
      copy.m_dropPrefab=item.m_dropPrefab; copy.m_shared=item.m_shared;
      // The native save may shift durability by a small rounding step;
      // tolerate only that and fail closed on anything larger.
      if(Math.Abs(copy.m_durability-item.m_durability)>DurabilitySaveStep)
         throw new NotSupportedException("Native save changes item durability; this exact-state adapter refuses it.");
      // Once within tolerance, the original durability is copied back so the identity comparison
      // does not fail on that rounding step.
      copy.m_durability=item.m_durability;
      if(copy.m_stack!=item.m_stack || copy.m_gridPos!=item.m_gridPos || copy.m_equipped!=item.m_equipped
         || !identity.Equals(Preflighted(copy,identity.Registration)))
         throw new NotSupportedException("Native save normalizes item state; this exact-state adapter refuses it.");
   }
   static string Hash(byte[] bytes)
   {
      using var hash = SHA256.Create();
      // Lowercase hex without separators, 64 characters.
      return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();
   }
   void CheckThread()
   {
      if(disposed) throw new ObjectDisposedException(nameof(GameInventorySnapshotAdapter));
      if(Environment.CurrentManagedThreadId!=threadId) throw new InvalidOperationException("Game-thread capture required.");
   }
   /// <summary>
   /// Thread-checked before clearing; after this every call throws ObjectDisposedException.
   /// </summary>
   public void Dispose(){CheckThread();bindings.Clear();mergeClasses.Clear();disposed=true;}
}

/// <summary>
/// The adapter's local result: its accepted editable content, plus any
/// item it refused to capture.
/// </summary>
sealed class GameInventoryCapture
{
   internal TransferInventorySnapshot Snapshot {get;}
   internal IReadOnlyList<string> Uncapturable {get;}
   /// <summary>
   /// A null refusal list becomes empty, so readers never see null.
   /// </summary>
   internal GameInventoryCapture(TransferInventorySnapshot snapshot,IReadOnlyList<string> uncapturable=null)
      {Snapshot=snapshot;Uncapturable=uncapturable??Array.Empty<string>();}
}
