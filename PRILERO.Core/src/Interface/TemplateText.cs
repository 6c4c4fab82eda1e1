/*
 * Builds the messages for rule template panels: summaries, tooltips, missing-part warnings,
 * counts, refusals and confirmations. Name lists pass through Names, which shows a set number of
 * names and carries the rest as a count. Tip joins the lines from Details with the warning from
 * MissingLine. Outcomes, operations and asks map to messages through switches whose default
 * branches take every value without its own case.
 */
using System.Collections.Generic;
using System.Linq;
using PRILERO.Core.Messages;
using PRILERO.Core.Templates;

namespace PRILERO.Core.Interface;

// Every string a template panel shows. They build messages rather than translated text, so
// the wording is tested without a game attached.
public static class TemplateText
{
    // Parts named before the count.
    public const int ShownNames = 12;

    // The summary line over a row.
    public static MessageList Summary(RuleTemplate template, TemplateListKind kind, System.Func<string, string> categoryName)
    {
        if (template == null)
        {
            throw new System.ArgumentNullException(nameof(template));
        }
        // Each non-empty part adds one entry. Categories are named, up to 3, so 5 categories give
        // 3 names plus 2 more. The other lists are only counted. The priority phrase is added when
        // ChestPriority gives one, and the author only on server lists.
        var parts = new List<object>();
        if (template.Categories.Count != 0)
        {
            parts.Add(Names(template.Categories.Select(categoryName), 3));
        }
        if (template.Includes.Count != 0)
        {
            parts.Add(Message.Of("prilero_template_summary_always").Count(template.Includes.Count));
        }
        if (template.Excludes.Count != 0)
        {
            parts.Add(Message.Of("prilero_template_summary_never").Count(template.Excludes.Count));
        }
        if (template.Filters.Count != 0)
        {
            parts.Add(Message.Of("prilero_template_summary_filters").Count(template.Filters.Count));
        }
        Message? priority = ChestPriority.Phrase(template.Priority);
        if (priority != null)
        {
            parts.Add(priority);
        }
        if (kind == TemplateListKind.Server && template.By.Length != 0)
        {
            parts.Add(Message.Of("prilero_template_summary_by").With("name", template.By));
        }
        return MessageList.Of(ListKind.Parts, parts);
    }

    public static Message Missing(int count)
    {
        return Message.Of("prilero_template_missing").Count(count);
    }

    // The tooltip over a row, one thought per line.
    public static MessageList Details(RuleTemplate template, TemplateListKind kind, System.Func<string, string> categoryName, System.Func<string, string> itemName, MessageList? filters)
    {
        if (template == null)
        {
            throw new System.ArgumentNullException(nameof(template));
        }
        // Unlike Summary, lists are named up to ShownNames, and the priority line is always added
        // with its level and name.
        var lines = new List<object>();
        if (template.Categories.Count != 0)
        {
            lines.Add(Message.Of("prilero_template_details_categories").With("names", Names(template.Categories.Select(categoryName), ShownNames)));
        }
        if (template.Includes.Count != 0)
        {
            lines.Add(Message.Of("prilero_template_details_always").With("names", Names(template.Includes.Select(itemName), ShownNames)));
        }
        if (template.Excludes.Count != 0)
        {
            lines.Add(Message.Of("prilero_template_details_never").With("names", Names(template.Excludes.Select(itemName), ShownNames)));
        }
        // Filters arrive formatted by the caller, and a null value omits the line.
        if (filters != null)
        {
            lines.Add(Message.Of("prilero_template_details_filters").With("filters", filters));
        }
        int level = ChestPriority.Level(template.Priority);
        lines.Add(Message.Of("prilero_template_details_priority").With("level", level).With("name", ChestPriority.Name(level)));
        if (kind == TemplateListKind.Server && template.By.Length != 0)
        {
            lines.Add(Message.Of("prilero_template_details_by").With("name", template.By));
        }
        return MessageList.Of(ListKind.Lines, lines);
    }

    // The parts of a template that are missing, each named rather than counted. A filter is
    // shown with its value when it has one.
    public static Message? MissingLine(TemplateMissing missing, System.Func<string, string>? escape = null)
    {
        if (missing == null)
        {
            throw new System.ArgumentNullException(nameof(missing));
        }
        // An empty result gives null, which Tip treats as no warning line.
        if (missing.Count == 0)
        {
            return null;
        }
        // Parts come in order: categories, items, then filters. A filter with a value is written
        // as its name, a colon, a space and the value.
        IEnumerable<string> parts = missing.Categories.Concat(missing.Items).Concat(missing.Filters.Select(x => x.Item2 == null ? x.Item1 : x.Item1 + ": " + x.Item2));
        // escape, when given, applies to every part after the filter text is joined. The total
        // missing count is carried beside the names.
        return Message.Of("prilero_template_details_missing").With("parts", Names(parts.Select(escape ?? (x => x)), ShownNames)).Count(missing.Count);
    }

    // Every tooltip on the rows is built here, so missing parts read the same beside details
    // and on their own — including where there are no details to read.
    public static Tooltip Tip(string name, MessageList details, Message? missing)
    {
        // The detail lines are copied into a new list, so the caller's list is not changed. A null
        // name becomes empty text.
        var lines = details.Items.ToList();
        if (missing != null)
        {
            lines.Add(Tinted.Of(missing, Tone.Warning));
        }
        return Tooltip.Named(name ?? "", MessageList.Of(ListKind.Lines, lines));
    }

    private static MessageList Names(IEnumerable<string> names, int shown)
    {
        // The names are enumerated once. With 15 names and shown 12, the first 12 are listed and 3
        // are left as the count. The count is clamped to 0 when there are fewer names than shown.
        var all = names.ToList();
        return MessageList.Of(ListKind.Comma, all.Take(shown)).WithMore(System.Math.Max(0, all.Count - shown));
    }

    public static Message Count(int templates)
    {
        return Message.Of("prilero_template_count").With("templates", templates).With("limit", TemplateLimits.PerList);
    }

    public static Message? PersonalRefusal(TemplateOutcome outcome, string name)
    {
        // Done gives null, meaning nothing to report. NotAdmin, Busy, NoAnswer and any outcome not
        // listed fall to the generic failure. Sizes are shown in whole KiB by integer division.
        switch (outcome)
        {
        case TemplateOutcome.Done:
            return null;
        case TemplateOutcome.NoRule:
            return Message.Of("prilero_template_no_rule");
        case TemplateOutcome.Full:
            return Message.Of("prilero_template_full").With("limit", TemplateLimits.PerList);
        case TemplateOutcome.TooLarge:
            return Message.Of("prilero_template_too_large").With("kib", TemplateLimits.TemplateBytes / 1024);
        case TemplateOutcome.ListTooLarge:
            return Message.Of("prilero_template_list_too_large").With("kib", TemplateLimits.PersonalListBytes / 1024);
        case TemplateOutcome.NameTaken:
            return Message.Of("prilero_template_name_taken").With("name", name);
        case TemplateOutcome.NameInvalid:
            return Message.Of("prilero_template_name_invalid").With("limit", TemplateLimits.NameLength);
        case TemplateOutcome.Unreadable:
            return Message.Of("prilero_template_personal_unreadable");
        case TemplateOutcome.Changed:
            return Message.Of("prilero_template_gone");
        default:
            return Message.Of("prilero_template_personal_failed");
        }
    }

    public static (Message Message, MessageKind Kind) ServerAnswer(TemplateOperation operation, TemplateOutcome outcome, string name, bool gone)
    {
        // Only Done is reported as a summary. Every other outcome, including those with no case,
        // is a refusal.
        switch (outcome)
        {
        case TemplateOutcome.Done:
            return (ServerDone(operation).With("name", name), MessageKind.Summary);
        case TemplateOutcome.Full:
            return (Message.Of("prilero_template_server_full").With("limit", TemplateLimits.PerList), MessageKind.Refusal);
        case TemplateOutcome.TooLarge:
            return (Message.Of("prilero_template_too_large").With("kib", TemplateLimits.TemplateBytes / 1024), MessageKind.Refusal);
        case TemplateOutcome.ListTooLarge:
            return (Message.Of("prilero_template_server_list_too_large").With("kib", TemplateLimits.ServerListBytes / 1024), MessageKind.Refusal);
        case TemplateOutcome.NameTaken:
            return (Message.Of("prilero_template_server_name_taken").With("name", name), MessageKind.Refusal);
        case TemplateOutcome.NameInvalid:
            return (Message.Of("prilero_template_name_invalid").With("limit", TemplateLimits.NameLength), MessageKind.Refusal);
        case TemplateOutcome.Changed:
            // When the row is already gone, naming it would describe something no longer there.
            return (gone ? Message.Of("prilero_template_gone") : Message.Of("prilero_template_changed").With("name", name), MessageKind.Refusal);
        case TemplateOutcome.NotAdmin:
            return (Message.Of("prilero_template_not_admin"), MessageKind.Refusal);
        case TemplateOutcome.Busy:
            return (Message.Of("prilero_template_busy"), MessageKind.Refusal);
        case TemplateOutcome.Unreadable:
            return (Message.Of("prilero_template_server_file_unreadable"), MessageKind.Refusal);
        case TemplateOutcome.NoAnswer:
            return (Message.Of("prilero_template_no_answer"), MessageKind.Refusal);
        default:
            return (Message.Of("prilero_template_unavailable"), MessageKind.Refusal);
        }
    }

    private static Message ServerDone(TemplateOperation operation)
    {
        // Any operation other than Share, Update or Rename reads as deleted.
        switch (operation)
        {
        case TemplateOperation.Share:
            return Message.Of("prilero_template_server_shared");
        case TemplateOperation.Update:
            return Message.Of("prilero_template_server_updated");
        case TemplateOperation.Rename:
            return Message.Of("prilero_template_server_renamed");
        default:
            return Message.Of("prilero_template_server_deleted");
        }
    }

    // What is about to happen, by name. Sharing says how many parts are missing.
    public static Message Confirm(TemplateAsk ask, string name, string newName, int missing)
    {
        // Only the share confirmation uses missing, and it is also given to any ask without its
        // own case. A null newName becomes empty text.
        switch (ask)
        {
        case TemplateAsk.UpdateServer:
            return Message.Of("prilero_template_confirm_update").With("name", name);
        case TemplateAsk.RenameServer:
            return Message.Of("prilero_template_confirm_rename").With("name", name).With("new", newName ?? "");
        case TemplateAsk.DeleteServer:
            return Message.Of("prilero_template_confirm_delete_server").With("name", name);
        case TemplateAsk.DeletePersonal:
            return Message.Of("prilero_template_confirm_delete").With("name", name);
        default:
            return Message.Of("prilero_template_confirm_share").Count(missing);
        }
    }
}
