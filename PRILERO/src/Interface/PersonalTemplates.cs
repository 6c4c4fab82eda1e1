using PRILERO.Core.Templates;
using BepInEx.Logging;

namespace PRILERO.Interface;

/// <summary>Access to the real file, with each failure logged once: listing it on every redraw, and again after every
/// edit, must not copy one message into the log for all of that time, but the first time it happens — or the first time
/// something different goes wrong — must reach the log.</summary>
internal sealed class PersonalTemplates
{
    private readonly ManualLogSource log;
    /// <summary>
    /// Last diagnostic warned about, so the same unreadable content is logged once across redraws.
    /// </summary>
    private string warned = "";
    /// <summary>
    /// Last error reported; empty means the last use succeeded.
    /// </summary>
    private string failed = "";

    internal PersonalTemplates(string configFolder, ManualLogSource log)
    {
        this.log = log ?? throw new System.ArgumentNullException(nameof(log));
        File = new PersonalTemplateFile(PersonalTemplateFile.In(configFolder));
    }

    internal PersonalTemplateFile File { get; }

    /// <summary>Reads it, logging a file that exists but can't be read as a list PRILERO won't change.</summary>
    internal TemplateListRead Read()
    {
        var read = File.Read();
        Report(File.LastError);
        // Disk errors go through Report; this covers a file that opened but can't be read as a
        // list. warned never resets, so the same diagnostic returning later isn't logged again.
        if (!read.Writable && File.LastError.Length == 0 && warned != read.Diagnostic)
        {
            warned = read.Diagnostic;
            log.LogWarning($"Personal rule templates in {File.FilePath} can't be read ({read.State}: {read.Diagnostic}). "
                + "They stay saved as they are; PRILERO won't change them.");
        }
        return read;
    }

    internal TemplateOutcome Write(TemplateList list)
    {
        var outcome = File.Write(list);
        Report(File.LastError);
        return outcome;
    }

    private void Report(string error)
    {
        // Success resets failed to empty, so the next failure logs even if it repeats an earlier
        // one.
        if (error == failed) return;
        failed = error;
        if (error.Length != 0) log.LogWarning("Couldn't use the personal rule templates file " + File.FilePath + " (" + error + ").");
    }
}
