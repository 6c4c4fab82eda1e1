using System;
using System.IO;
using System.Text;
using PRILERO.Core.Templates;

namespace PRILERO.Interface;

/// <summary>The real personal-templates file: one beside PRILERO's other config, UTF-8 with no BOM, read once and kept
/// until forgotten, and replaced atomically. The list is never substituted — what can't be read stays loaded as
/// Unreadable, and hiding that behind an empty list would let a sync replace it.</summary>
internal sealed class PersonalTemplateFile
{
    internal const string FileName = "com.prisaro.prilero.personal-templates.xml";

    /// <summary>Strict UTF-8: a file that isn't valid is kept rather than mistaken for one.</summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Written without a BOM.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false);
    private TemplateListRead read;

    internal PersonalTemplateFile(string path)
    {
        if (string.IsNullOrEmpty(path)) throw new ArgumentException("A path is required.", nameof(path));
        FilePath = path;
    }

    internal static string In(string configFolder) => Path.Combine(configFolder, FileName);

    internal string FilePath { get; }

    /// <summary>The last error recorded. Empty once a use succeeds.</summary>
    internal string LastError { get; private set; } = "";

    /// <summary>The file, as last read; read now when it hasn't been yet.</summary>
    internal TemplateListRead Read() => read ?? (read = Load());

    /// <summary>Drops the reading, so the next use reads the file again — for when something outside PRILERO may have
    /// changed it.</summary>
    internal void Forget()
    {
        read = null;
        LastError = "";
    }

    internal TemplateOutcome Write(TemplateList list)
    {
        if (list is null) throw new ArgumentNullException(nameof(list));
        if (list.Kind != TemplateListKind.Personal) throw new ArgumentException("Not a personal list.", nameof(list));
        // A reading that met an IO failure isn't reused: the file is read again first.
        if (LastError.Length != 0) read = null;
        var current = Read();
        // A file that still can't be read isn't written over.
        if (LastError.Length != 0) return TemplateOutcome.DiskError;
        if (!current.Writable) return TemplateOutcome.Unreadable;
        var xml = RuleTemplateCodec.Encode(list);
        // The limit counts encoded bytes, so a character taking 3 bytes counts 3.
        if (Utf8.GetByteCount(xml) > TemplateLimits.PersonalListBytes) return TemplateOutcome.TooLarge;
        var path = FilePath;
        // A unique name in the target folder, so the swap stays on one volume and overlapping
        // writes don't share a temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            Directory.CreateDirectory(dir);
            File.WriteAllText(temp, xml, Utf8);
            // File.Replace swaps the file in whole; when there's nothing at the path yet, File.Move does the work.
            if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
            else File.Move(temp, FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            LastError = ex.GetType().Name + ": " + ex.Message;
            try
            {
                // A cleanup failure is ignored; the write's own error is the one kept.
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return TemplateOutcome.DiskError;
        }
        LastError = "";
        // The reading is rebuilt from the text just written, so the next Read matches the file
        // without reopening it.
        read = RuleTemplateCodec.Decode(xml, TemplateListKind.Personal);
        return TemplateOutcome.Done;
    }

    private TemplateListRead Load()
    {
        try
        {
            var info = new FileInfo(FilePath);
            // Cleared first; only an IO failure below sets it again.
            LastError = "";
            // A missing file goes through the codec as empty text, not as Unreadable.
            if (!info.Exists) return RuleTemplateCodec.Decode("", TemplateListKind.Personal);
            // Reading tolerates four times the write limit; anything larger is Unreadable without
            // being opened.
            if (info.Length > TemplateLimits.PersonalListBytes * 4) return TemplateListRead.Unreadable($"the file is over {TemplateLimits.PersonalListBytes / 1024} KiB");
            // A leading BOM from another editor is dropped before decoding.
            var text = File.ReadAllText(FilePath, StrictUtf8).TrimStart('\uFEFF');
            return RuleTemplateCodec.Decode(text, TemplateListKind.Personal);
        }
        catch (DecoderFallbackException ex)
        {
            // Bad encoding isn't a disk failure: Write reuses this reading rather than re-reading,
            // and its Writable flag decides.
            LastError = "";
            return TemplateListRead.Unreadable("not UTF-8 text: " + ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Recorded so the next Write reads the file again before deciding.
            LastError = ex.GetType().Name + ": " + ex.Message;
            return TemplateListRead.Unreadable(LastError);
        }
    }
}
