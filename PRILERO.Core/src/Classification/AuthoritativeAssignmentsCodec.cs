/*
 * Encodes an authoritative assignment snapshot into a compact text envelope and decodes it back
 * under strict size bounds. ToWire serializes the snapshot with Body, appends its fingerprint,
 * deflates the bytes and Base64-encodes them behind a fixed prefix. ParseWire reverses those steps
 * and hands the inflated bytes to ParseBytes. ParseBytes reads fields in exactly the order Body
 * writes them, demands strictly ascending ordinal order for every keyed list and rebuilds derived
 * category memberships from the taxonomy. It then re-encodes the snapshot to confirm the digest
 * and body length. ValidateStructure, ValidateItem and RequireWholeSet add item checks against a
 * taxonomy and a loaded catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Threading;
using PRILERO.Core.Catalog;
using PRILERO.Core.Policy;

namespace PRILERO.Core.Classification;

public static class AuthoritativeAssignmentsCodec
{
    /// <summary>
    /// Version tag written as the first Int32 of the body; ParseBytes rejects any other value.
    /// </summary>
    public const int Schema = 3;
    /// <summary>
    /// Caps the inflated body plus its trailing fingerprint, both when writing and while inflating.
    /// </summary>
    public const int MaximumDecodedBytes = 8 * 1024 * 1024;
    public const int MaximumCompressedBytes = 512 * 1024, MaximumItems = 16384, MaximumEvidence = 262144;
    public const int MaximumEvidencePerItem = 4096;
    /// <summary>
    /// This is the prefix length plus the Base64 length of MaximumCompressedBytes: 524288 bytes
    /// become ceil(524288/3)*4 = 699052 characters, and adding the 5 prefix characters gives
    /// 699057.
    /// </summary>
    public const int MaximumWireCharacters = 699057;
    const string Prefix = "yas3:";
    /// <summary>
    /// Strict UTF-8 with no byte-order mark; invalid byte sequences throw DecoderFallbackException,
    /// which ParseBytes rewraps as InvalidDataException.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new(false, true);
    public static string ToWire(AuthoritativeAssignmentSnapshot snapshot, CancellationToken cancellation = default)
    {
        if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
        var decoded = Body(snapshot, cancellation);
        using var all = new MemoryStream(); all.Write(decoded,0,decoded.Length);
        // The digest follows the body as a length-prefixed 64-character text; ParseBytes records
        // where the body ends before reading it.
        using (var writer=new BinaryWriter(all,Utf8,true)) WriteText(writer,snapshot.Fingerprint,64);
        if(all.Length>MaximumDecodedBytes) throw new InvalidDataException("Assignment decoded-byte bound exceeded.");
        using var output=new MemoryStream();
        using(var deflate=new DeflateStream(output,CompressionLevel.Optimal,true))
        {
            all.Position=0;var buffer=new byte[8192];int count;
            // Compression runs in 8 KiB chunks, so cancellation and the compressed-size bound are
            // checked as output grows rather than only at the end.
            while((count=all.Read(buffer,0,buffer.Length))!=0)
            {
                cancellation.ThrowIfCancellationRequested();deflate.Write(buffer,0,count);
                if(output.Length>MaximumCompressedBytes)throw new InvalidDataException("Assignment compressed-byte bound exceeded.");
            }
        }
        cancellation.ThrowIfCancellationRequested();
        // Repeated after the DeflateStream is disposed, because closing it flushes its final block
        // into output.
        if(output.Length>MaximumCompressedBytes) throw new InvalidDataException("Assignment compressed-byte bound exceeded.");
        return Prefix+Convert.ToBase64String(output.ToArray());
    }
    public static AuthoritativeAssignmentSnapshot ParseWire(string payload,CategoryPolicy effective,ClassificationTaxonomy? taxonomy=null,CancellationToken cancellation=default)
    {
        if (effective == null) throw new ArgumentNullException(nameof(effective));
        cancellation.ThrowIfCancellationRequested();
        // The length check comes before any decoding, so oversized payloads are refused cheaply.
        if (payload == null || payload.Length > MaximumWireCharacters || !payload.StartsWith(Prefix, StringComparison.Ordinal))
            throw new InvalidDataException("Missing, oversized or unsupported assignment wire envelope.");
        byte[] compressed;
        try { compressed=Convert.FromBase64String(payload[Prefix.Length..]); }
        catch (FormatException) { throw new InvalidDataException("Invalid assignment Base64."); }
        // Re-encoding and comparing rejects other Base64 spellings of the same bytes, such as text
        // with whitespace, so each payload has a single accepted text form; empty data is refused
        // too.
        if (compressed.Length==0 || compressed.Length>MaximumCompressedBytes || Prefix+Convert.ToBase64String(compressed)!=payload)
            throw new InvalidDataException("Noncanonical or oversized assignment Base64.");
        // The wrapper makes the position after inflation show how many compressed bytes the
        // decoder actually consumed.
        using var inputAtExactEnd=new ExactDeflateInput(compressed);
        using var decompressed=new MemoryStream();
        using(var deflate=new DeflateStream(inputAtExactEnd,CompressionMode.Decompress,true))
        {
            var buffer=new byte[8192];int count;
            // Each read asks for at most MaximumDecodedBytes+1 minus what is already held, so an
            // oversized stream stops one byte past the bound and trips the check below without
            // inflating further.
            while((count=deflate.Read(buffer,0,Math.Min(buffer.Length,MaximumDecodedBytes+1-(int)decompressed.Length)))!=0)
            {
                cancellation.ThrowIfCancellationRequested();decompressed.Write(buffer,0,count);
                if (decompressed.Length > MaximumDecodedBytes) throw new InvalidDataException("Assignment expansion exceeds decoded-byte bound.");
            }
        }
        // Bytes left after the deflate data fail the payload.
        if (inputAtExactEnd.Position != compressed.Length) throw new InvalidDataException("Trailing compressed assignment data.");
        cancellation.ThrowIfCancellationRequested();
        return ParseBytes(decompressed.ToArray(),effective,taxonomy,cancellation);
    }

    /// <summary>
    /// A memory stream that releases at most one byte per read, so the decompressor cannot buffer
    /// bytes past the end of the deflate data and Position afterwards marks exactly where that data
    /// ended.
    /// </summary>
    sealed class ExactDeflateInput:MemoryStream
    {
        internal ExactDeflateInput(byte[] bytes):base(bytes,false){}
        public override int Read(byte[] buffer, int offset, int count) =>
            base.Read(buffer,offset,Math.Min(1,count));
        public override int Read(Span<byte> buffer) =>
            base.Read(buffer[..Math.Min(1,buffer.Length)]);
    }

    /// <summary>
    /// Returns a snapshot only when every bound, ordering and consistency rule holds; each such
    /// failure surfaces as InvalidDataException.
    /// </summary>
    internal static AuthoritativeAssignmentSnapshot ParseBytes(byte[] bytes,CategoryPolicy effective,ClassificationTaxonomy? taxonomy,CancellationToken cancellation)
    {
        try
        {
            // The taxonomy always comes from the effective policy; a supplied taxonomy only serves
            // as a cross-check and must carry the same fingerprint.
            var effectiveTaxonomy=ClassificationRuleSet.FromPolicy(effective,null).Taxonomy;
            if(taxonomy!=null&&taxonomy.Fingerprint!=effectiveTaxonomy.Fingerprint)
                throw new InvalidDataException("Optional assignment taxonomy differs from the effective policy; no assignments accepted.");
            taxonomy=effectiveTaxonomy;cancellation.ThrowIfCancellationRequested();
            using var all = new MemoryStream(bytes, false); using var reader = new BinaryReader(all,Utf8,true);
            if(reader.ReadInt32()!=Schema)throw new InvalidDataException("Unsupported authoritative assignment schema.");
            var classifierVersion=ReadText(reader,128);
            var pipelineVersion=ReadText(reader,128);
            var catalogFingerprint=ReadFingerprint(reader);
            var policyFingerprint=ReadFingerprint(reader);
            var taxonomyFingerprint=ReadFingerprint(reader);
            var sourceFingerprint=ReadText(reader,128);
            // The source fingerprint is either the literal "none" or 64 lowercase hex characters;
            // "none" also clears the source flag passed to the scope.
            if(sourceFingerprint!="none")RequireFingerprint(sourceFingerprint);
            if(policyFingerprint!=effective.Fingerprint||taxonomyFingerprint!=taxonomy.Fingerprint)
                throw new InvalidDataException("Authoritative policy/taxonomy mismatch; wait for matching effective definitions.");
            var capabilities=(AssignmentCapabilities)reader.ReadInt32();
            // Only two combinations are accepted: Identity alone, or Identity together with
            // Categories.
            if(capabilities is not AssignmentCapabilities.Identity and not (AssignmentCapabilities.Identity|AssignmentCapabilities.Categories))
                throw new InvalidDataException("Unsupported authoritative capability flags.");
            bool categories=capabilities.HasFlag(AssignmentCapabilities.Categories);
            bool complete=ReadBoolean(reader);
            int exclusionCount=ReadCount(reader,MaximumItems); var exclusions=new SortedDictionary<string,string>(StringComparer.Ordinal);
            string? excluded=null;for(int index=0;index<exclusionCount;index++)
            {
                cancellation.ThrowIfCancellationRequested();
                var id=ReadText(reader,2048);var reason=ReadText(reader,64);
                // Requiring each key to compare strictly greater than the previous one rejects
                // both duplicates and misordering, e.g. "a","a" or "b","a"; this matches the
                // ordinal order Body writes from a SortedDictionary.
                if(excluded!=null&&StringComparer.Ordinal.Compare(excluded,id)>=0)throw new InvalidDataException("Duplicate or noncanonical profile exclusion.");
                exclusions.Add(id,reason);excluded=id;
            }
            var scope=ItemProfileScope.FromServer(catalogFingerprint,exclusions,complete,sourceFingerprint!="none");
            int count=ReadCount(reader,MaximumItems);if(!categories&&count!=0)throw new InvalidDataException("Identity-only publication cannot carry item rows.");
            var items=new SortedDictionary<string,ClassificationResult>(StringComparer.Ordinal);int evidence=0;string? last=null;
            for(int item=0;item<count;item++)
            {
                cancellation.ThrowIfCancellationRequested();
                var prefab=ReadText(reader,2048);if(last!=null&&StringComparer.Ordinal.Compare(last,prefab)>=0)throw new InvalidDataException("Duplicate or noncanonical assignment item.");
                last=prefab;
                var primary=ReadText(reader,64);bool quest=ReadBoolean(reader);bool icon=ReadBoolean(reader);bool catalogOnly=ReadBoolean(reader);bool instanceRarity=ReadBoolean(reader);
                string? selected=ReadBoolean(reader)?ReadText(reader,256):null;
                var memberships=new List<MembershipEvidence>();var facets=new List<FacetEvidence>();
                var rowCount=ReadCount(reader,MaximumEvidencePerItem);for(int row=0;row<rowCount;row++)
                {
                    // evidence counts membership and facet rows across all items, so
                    // MaximumEvidence caps the whole payload while MaximumEvidencePerItem caps
                    // each list.
                    cancellation.ThrowIfCancellationRequested();if(++evidence>MaximumEvidence)throw new InvalidDataException("Assignment evidence bound exceeded.");
                    var membership=new MembershipEvidence(ReadText(reader,64),ReadText(reader,256),ReadText(reader,2048));
                    // Only underived memberships travel on the wire; the closure below recreates
                    // derived ones from the taxonomy.
                    if(CategoryClosure.IsDerived(membership))throw new InvalidDataException("Derived closure memberships are rebuilt locally, never received.");
                    // Membership rows must be strictly ascending by category, then source, then
                    // reason.
                    if(memberships.Count>0&&Compare(memberships[^1],membership)>=0)throw new InvalidDataException("Duplicate or noncanonical assignment membership evidence.");
                    memberships.Add(membership);
                }
                rowCount=ReadCount(reader,MaximumEvidencePerItem);for(int row=0;row<rowCount;row++)
                {
                    cancellation.ThrowIfCancellationRequested();if(++evidence>MaximumEvidence)throw new InvalidDataException("Assignment evidence bound exceeded.");
                    var facet=FacetEvidence.Received(ReadText(reader,128),ReadText(reader,128),ReadText(reader,256),ReadText(reader,2048));
                    if(facets.Count>0&&Compare(facets[^1],facet)>=0)throw new InvalidDataException("Duplicate or noncanonical assignment facet evidence.");
                    facets.Add(facet);
                }
                foreach(var membership in memberships)taxonomy.Require(membership.Category);
                // The result stores the closure computed from the received rows, which
                // ValidateStructure then checks against the taxonomy again.
                var implied=CategoryClosure.Apply(memberships,taxonomy);
                var result=new ClassificationResult(prefab,primary,quest,icon,catalogOnly,instanceRarity,selected,implied,facets);
                if (exclusions.ContainsKey(result.Prefab)) throw new InvalidDataException("Excluded item cannot carry a profile.");
                // A fresh counter is used because these rows were already counted in evidence
                // above; ValidateStructure still applies its per-item checks.
                int itemEvidence=0;ValidateStructure(result,taxonomy,ref itemEvidence);
                items.Add(result.Prefab,result);
            }
            // end is the body length before the digest; it is compared with a fresh encoding of
            // the snapshot below.
            int end=(int)all.Position;var digest=ReadFingerprint(reader);
            if(all.Position!=all.Length)throw new InvalidDataException("Trailing decoded assignment data.");
            // Identity-only data may not claim a source or a complete scan, and its only permitted
            // exclusion reason is "typed-customization".
            if(!categories&&(sourceFingerprint!="none"||complete||exclusions.Values.Any(reason=>reason!="typed-customization")))
                throw new InvalidDataException("Identity-only publication cannot claim source or exclusion evidence.");
            var snapshot=new AuthoritativeAssignmentSnapshot(classifierVersion,pipelineVersion,catalogFingerprint,policyFingerprint,taxonomy,sourceFingerprint,items,scope,cancellation,capabilities);
            // The rebuilt snapshot's fingerprint must equal the received digest, and re-encoding
            // it must yield a body exactly as long as the one read.
            if(snapshot.Fingerprint!=digest||Body(snapshot,cancellation).Length!=end)throw new InvalidDataException("Authoritative assignment digest mismatch; full content is recomputed.");
            cancellation.ThrowIfCancellationRequested();
            return snapshot;
        }
        catch(Exception error) when(error is ArgumentException or EndOfStreamException or DecoderFallbackException){throw new InvalidDataException("Malformed authoritative assignment: "+error.Message,error);}
    }
    /// <summary>
    /// Profiles and exclusions must split the catalog exactly: a catalog of 10 items with 2
    /// exclusions needs exactly 8 profiles, each a catalog key that is not excluded.
    /// </summary>
    internal static void RequireWholeSet(SortedDictionary<string,ClassificationResult> items,CatalogSnapshot catalog,ItemProfileScope scope)
    {
        if(scope.CatalogFingerprint!=catalog.Fingerprint||items.Count>MaximumItems||items.Count!=catalog.Items.Count-scope.Excluded.Count||items.Keys.Any(id=>!catalog.Items.ContainsKey(id)||scope.Excluded.ContainsKey(id)))
            throw new InvalidDataException("Authoritative profiles and exclusions must partition registered items exactly; no partial fallback accepted.");
    }
    /// <summary>
    /// Fails on an unknown prefab, invalid structure, unparseable quest or hasIcon facts, or flags
    /// that differ from the catalog; catalog-only must be true exactly when the type is
    /// "Customization".
    /// </summary>
    internal static void ValidateItem(ClassificationResult item,CatalogSnapshot catalog,ClassificationTaxonomy taxonomy,ref int evidence)
    {
        if(!catalog.Items.TryGetValue(item.Prefab,out var fact))throw new InvalidDataException("Unknown assignment prefab: "+item.Prefab);
        ValidateStructure(item,taxonomy,ref evidence);
        var type=fact.Value("type");if(!bool.TryParse(fact.Value("quest"),out bool quest)||!bool.TryParse(fact.Value("hasIcon"),out bool icon)||item.Quest!=quest||item.HasIcon!=icon||item.CatalogOnly!=(type=="Customization")||item.InstanceRarity!=InstanceRarityType(type))
            throw new InvalidDataException("Assignment flags differ from loaded catalog facts.");
    }
    internal static bool InstanceRarityType(string type)=>ClassificationIndex.IsInstanceRarityType(type);
    /// <summary>
    /// The primary must be a taxonomy category present among the memberships, the lists must be
    /// non-empty and within per-item bounds, and the running evidence total is advanced with
    /// overflow checking.
    /// </summary>
    internal static void ValidateStructure(ClassificationResult item,ClassificationTaxonomy taxonomy,ref int evidence)
    {
        ClassificationValidation.Category(item.Primary);taxonomy.Require(item.Primary);
        if(item.Memberships.Count==0||item.Memberships.Count>MaximumEvidencePerItem||item.Facets.Count>MaximumEvidencePerItem||!item.Memberships.Any(x=>x.Category==item.Primary))throw new InvalidDataException("Assignment primary must remain a bounded selected membership.");
        evidence=checked(evidence+item.Memberships.Count+item.Facets.Count);if(evidence>MaximumEvidence)throw new InvalidDataException("Assignment evidence bound exceeded.");
        foreach(var membership in item.Memberships)taxonomy.Require(membership.Category);
        // Recomputing the closure from only the underived rows and requiring an exact match by
        // category, source and reason means stored memberships can neither omit nor add derived
        // rows.
        var closure=CategoryClosure.Apply(CategoryClosure.Underived(item.Memberships).ToArray(),taxonomy);
        if(closure.Count!=item.Memberships.Count||closure.Any(row=>!item.Memberships.Any(x=>x.Category==row.Category&&x.Source==row.Source&&x.Reason==row.Reason)))
            throw new InvalidDataException("Assignment memberships must equal their taxonomy closure.");
        // Rarity facets on instance-rarity items, and every condition facet, are refused as stored
        // evidence.
        if(item.InstanceRarity&&item.Facets.Any(x=>x.Dimension=="rarity"))throw new InvalidDataException("Equipment rarity must remain fresh instance evidence.");
        if(item.Facets.Any(x=>x.Dimension is "upgraded" or "damaged" or "upgradable" or "quality"))throw new InvalidDataException("Item condition must remain fresh instance evidence.");
    }
    internal static byte[] Body(AuthoritativeAssignmentSnapshot snapshot,CancellationToken cancellation)
    {
        using var stream=new MemoryStream();using var writer=new BinaryWriter(stream,Utf8,true);
        writer.Write(Schema);WriteText(writer,snapshot.ClassifierVersion,128);WriteText(writer,snapshot.PipelineVersion,128);WriteText(writer,snapshot.CatalogFingerprint,64);WriteText(writer,snapshot.PolicyFingerprint,64);WriteText(writer,snapshot.TaxonomyFingerprint,64);WriteText(writer,snapshot.SourceFingerprint,128);
        // Booleans are written as single 0 or 1 bytes, the only values ReadBoolean accepts.
        writer.Write((int)snapshot.Capabilities);writer.Write(snapshot.ProfileScope.AcquisitionScanComplete);writer.Write(snapshot.ProfileScope.Excluded.Count);
        foreach(var entry in snapshot.ProfileScope.Excluded)
        {
            cancellation.ThrowIfCancellationRequested();WriteText(writer,entry.Key,2048);WriteText(writer,entry.Value,64);
        }
        writer.Write(snapshot.Items.Count);
        foreach(var item in snapshot.Items.Values)
        {
            cancellation.ThrowIfCancellationRequested();
            WriteText(writer,item.Prefab,2048);WriteText(writer,item.Primary,64);writer.Write(item.Quest);writer.Write(item.HasIcon);writer.Write(item.CatalogOnly);writer.Write(item.InstanceRarity);writer.Write(item.SelectedOverride!=null);
            if(item.SelectedOverride!=null)WriteText(writer,item.SelectedOverride,256);
            // Derived memberships are omitted because the reader rebuilds them and rejects any it
            // receives.
            var received=CategoryClosure.Underived(item.Memberships).ToArray();writer.Write(received.Length);
            foreach(var row in received){cancellation.ThrowIfCancellationRequested();WriteText(writer,row.Category,64);WriteText(writer,row.Source,256);WriteText(writer,row.Reason,2048);}
            writer.Write(item.Facets.Count);foreach(var row in item.Facets){cancellation.ThrowIfCancellationRequested();WriteText(writer,row.Dimension,128);WriteText(writer,row.Value,128);WriteText(writer,row.Source,256);WriteText(writer,row.Reason,2048);}
        }
        cancellation.ThrowIfCancellationRequested();writer.Flush();
        // 68 bytes stay reserved for the digest ToWire appends: a 4-byte length plus 64 ASCII
        // characters.
        if(stream.Length>MaximumDecodedBytes-68)throw new InvalidDataException("Assignment decoded-byte bound exceeded.");
        return stream.ToArray();
    }
    /// <summary>
    /// Produces 64 lowercase hex characters, the form RequireFingerprint accepts.
    /// </summary>
    internal static string Digest(byte[] bytes){using var hash=SHA256.Create();return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-","").ToLowerInvariant();}
    static void WriteText(BinaryWriter writer,string value,int maximum)
    {
        // Each text is an Int32 UTF-8 byte count followed by the bytes.
        ClassificationValidation.Text(value,maximum);var bytes=Utf8.GetBytes(value);writer.Write(bytes.Length);writer.Write(bytes);
        if(writer.BaseStream.Position>MaximumDecodedBytes)throw new InvalidDataException("Assignment decoded-byte bound exceeded.");
    }
    static string ReadText(BinaryReader reader,int maximum)
    {
        // The length is checked before ReadBytes, so a large claimed length cannot force a big
        // allocation; zero is refused, and with maximum 64 at most 256 bytes pass before the text
        // rule is reapplied to the decoded string.
        int length=reader.ReadInt32();if(length<1||length>maximum*4||length>reader.BaseStream.Length-reader.BaseStream.Position)throw new InvalidDataException("Assignment scalar length exceeds bounds or available bytes.");
        var value=Utf8.GetString(reader.ReadBytes(length));ClassificationValidation.Text(value,maximum);return value;
    }
    static int ReadCount(BinaryReader reader,int maximum){int value=reader.ReadInt32();if(value<0||value>maximum)throw new InvalidDataException("Assignment count bound exceeded.");return value;}
    /// <summary>
    /// Only 0 and 1 are accepted, so each boolean has one byte form.
    /// </summary>
    static bool ReadBoolean(BinaryReader reader){byte value=reader.ReadByte();if(value>1)throw new InvalidDataException("Noncanonical assignment boolean.");return value!=0;}
    static string ReadFingerprint(BinaryReader reader){var value=ReadText(reader,64);RequireFingerprint(value);return value;}
    static void RequireFingerprint(string value){if(value.Length!=64||value.Any(c=>!(c is >='0' and <='9' or >='a' and <='f')))throw new InvalidDataException("Assignment requires exact lowercase SHA-256 fingerprint.");}
    /// <summary>
    /// Ordinal order by category, then source, then reason; used to enforce strictly ascending
    /// membership rows.
    /// </summary>
    static int Compare(MembershipEvidence a,MembershipEvidence b)
    {int result=StringComparer.Ordinal.Compare(a.Category,b.Category);if(result!=0)return result;result=StringComparer.Ordinal.Compare(a.Source,b.Source);return result==0?StringComparer.Ordinal.Compare(a.Reason,b.Reason):result;}
    /// <summary>
    /// Same ordering for facets, over dimension, value, source and reason in turn.
    /// </summary>
    static int Compare(FacetEvidence a,FacetEvidence b)
    {int result=StringComparer.Ordinal.Compare(a.Dimension,b.Dimension);if(result!=0)return result;result=StringComparer.Ordinal.Compare(a.Value,b.Value);if(result!=0)return result;result=StringComparer.Ordinal.Compare(a.Source,b.Source);return result==0?StringComparer.Ordinal.Compare(a.Reason,b.Reason):result;}
}
