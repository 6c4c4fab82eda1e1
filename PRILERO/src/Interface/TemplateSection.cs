using System;
using System.Runtime.CompilerServices;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using PRILERO.Core.Interface;
using PRILERO.Core.Messages;
using H = PRILERO.Core.Interface.TemplateText;

namespace PRILERO.Interface
{
    /// <summary>
    /// Saved whole-rule templates for the mode that is open: the player's own list
    /// and, when the server sends it, the server's list beside it.
    /// </summary>
    internal sealed class TemplateSection : PanelSection
    {
        static readonly Color RowBack = new Color(0.0f, 0.0f, 0.0f, 0.25f);
        static readonly Color RowChosen = new Color(0.35f, 0.24f, 0.04f, 0.6f);
        static readonly Color DetailBack = new Color(0.0f, 0.0f, 0.0f, 0.25f);
        static readonly Color Warning = new Color(0.95f, 0.76f, 0.31f);

        const float RowGap = 2f;

        JotunnWidgets ui;
        RectTransform saveRow;
        RectTransform nameRow;
        RectTransform list;
        RectTransform buttons;
        RectTransform confirm;
        RectTransform renameRow;
        Button saveButton;
        InputField nameField;
        InputField renameField;
        Text title;
        Text details;
        Text missing;
        Text question;
        CanvasGroup apply;
        CanvasGroup update;
        CanvasGroup rename;
        CanvasGroup delete;
        CanvasGroup share;
        CanvasGroup keep;
        GameObject saveFlag;
        GameObject detailFlag;
        /// <summary>
        /// "\0" never equals a built key, since every built key contains "|", so the first refresh
        /// after this value always rebuilds the rows and the details.
        /// </summary>
        string rowsKey = "\0";
        string detailsKey = "\0";
        TemplateNaming namingShown;
        float textWidth;

        internal override string Name => "Templates";

        internal override PRILERO.Core.Interface.PanelPart Part =>
            PRILERO.Core.Interface.PanelPart.Templates;

        internal override void Build(JotunnWidgets ui, RuleControls rule)
        {
            this.ui = ui;
            Root.GetComponent<VerticalLayoutGroup>().spacing = RowGap;

            // The save prompt and its name field share one row. Only one shows at a
            // time.
            saveRow = ui.Row(Root, 4f);
            var saveLabel = Message.Of("prilero_template_save");
            saveButton = ui.Button(saveRow, Texts.Get(saveLabel), rule.BeginSaveTemplate, 0);
            Tip(saveButton, PRILERO.Core.Messages.Tooltip.Of(
                saveLabel, Message.Of("prilero_template_save_tip")));
            saveFlag = Flag(saveButton);

            nameRow = ui.Row(Root, 4f);
            nameField = NameField(nameRow, rule, "prilero_template_name_hint");
            Tip(ui.Button(nameRow, Texts.Get("prilero_template_name_save"), rule.SubmitName, 80),
                PRILERO.Core.Messages.Tooltip.Of(
                    Message.Of("prilero_template_name_save"),
                    Message.Of("prilero_template_name_save_tip")));
            Cancel(nameRow, rule);
            Show(nameRow, false);

            // Height reserved for the detail block at its fullest: a name line, two
            // detail lines and a missing line, with every button row and the
            // confirmation holding the same slot. Built empty just to measure.
            var probeDetail = ui.Label(Root, "", 15, null, true);
            var probeTitle = ui.Label(Root, "", 16, null, true);
            // The 16-point probe measures the title line and the 15-point probe the detail and
            // missing lines, matching the labels built in the block below.
            var nameLines = JotunnWidgets.LinesHeight(probeTitle, 1);
            var detailLines = JotunnWidgets.LinesHeight(probeDetail, 2);
            var missingLines = JotunnWidgets.LinesHeight(probeDetail, 1);
            foreach (var probe in new[] { probeDetail, probeTitle })
            {
                var probeObject = (Component)probe;
                // Destroy takes effect only at the end of the frame. Deactivating first takes the
                // probes out of layout at once, so they never claim space in Root.
                probeObject.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(probeObject.gameObject);
            }

            const float buttonHeight = 62;
            const float innerPadding = 6f;
            var blockHeight = innerPadding * 2 + nameLines + detailLines +
                              missingLines + buttonHeight + innerPadding;
            // For example, with lines measuring 20, 38 and 19, the block is 12 + 20 + 38 + 19 + 62
            // + 6 = 157, leaving 302 - 157 - 4 = 141 for the list.
            var listHeight = 302f - blockHeight - 4f;

            list = ui.ScrollList(Root, listHeight);

            // The list is the part that scrolls, so the detail block sits below it
            // with a fixed height rather than scrolling away with it.
            var detail = new GameObject("Template details",
                typeof(RectTransform), typeof(Image),
                typeof(VerticalLayoutGroup), typeof(LayoutElement));
            detail.transform.SetParent(Root, false);
            detail.GetComponent<Image>().color = DetailBack;
            var detailLayout = detail.GetComponent<VerticalLayoutGroup>();
            detailLayout.padding = new RectOffset(6, 6, 6, 6);
            detailLayout.spacing = 2;
            detailLayout.childControlWidth = detailLayout.childControlHeight = true;
            detailLayout.childForceExpandWidth = true;
            detailLayout.childForceExpandHeight = false;
            var detailElement = detail.GetComponent<LayoutElement>();
            detailElement.minHeight = detailElement.preferredHeight = blockHeight;
            detailElement.flexibleWidth = 1f;

            // The template's name leads the block in gold.
            textWidth = 390f;
            title = Fixed(ui.Label(detail.transform, "", 16, ui.Orange), 1);
            details = Fixed(ui.Label(detail.transform, "", 15, ui.Beige), 2);
            missing = Fixed(ui.Label(detail.transform, "", 15, Warning), 1);
            Tip(details, () => SelectedTip(rule));
            Tip(missing, () => SelectedTip(rule));
            detailFlag = Flag(detail.transform as RectTransform);

            buttons = Slot(detail.transform, buttonHeight);
            var editRow = ui.Row(buttons, 4f);
            var copyRow = ui.Row(buttons, 4f);
            apply = Action(editRow, "prilero_template_apply",
                "prilero_template_apply_tip", rule.ApplyTemplate, 84);
            update = Action(editRow, "prilero_template_update",
                "prilero_template_update_tip", rule.UpdateTemplate, 0);
            rename = Action(editRow, "prilero_template_rename",
                "prilero_template_rename_tip", rule.BeginRenameTemplate, 98);
            delete = Action(copyRow, "prilero_template_delete",
                "prilero_template_delete_tip", rule.DeleteTemplate, 98);
            share = Action(copyRow, "prilero_template_share",
                "prilero_template_share_tip", rule.ShareTemplate, 98);
            keep = Action(copyRow, "prilero_template_keep",
                "prilero_template_keep_tip", rule.KeepTemplateCopy, 0);

            confirm = Slot(detail.transform, buttonHeight);
            var answers = ui.Row(confirm, 4f);
            question = ui.Label(answers, "", 15, Warning);
            question.verticalOverflow = VerticalWrapMode.Truncate;
            // Makes the question fill the whole slot height so the confirmation takes the same
            // space as the two button rows.
            question.GetComponent<LayoutElement>().minHeight = buttonHeight;
            ui.Button(answers, Texts.Get("prilero_template_yes"),
                () => rule.AnswerTemplate(true), 64);
            ui.Button(answers, Texts.Get("prilero_template_no"),
                () => rule.AnswerTemplate(false), 64);
            Show(confirm, false);

            renameRow = Slot(detail.transform, buttonHeight);
            var renameAnswers = ui.Row(renameRow, 4f);
            renameField = NameField(renameAnswers, rule, "prilero_template_name_hint");
            Tip(ui.Button(renameAnswers, Texts.Get("prilero_template_name_rename"),
                    rule.SubmitName, 98),
                PRILERO.Core.Messages.Tooltip.Of(
                    Message.Of("prilero_template_name_rename"),
                    Message.Of("prilero_template_name_rename_tip")));
            Cancel(renameAnswers, rule);
            Show(renameRow, false);
        }

        /// <summary>
        /// Gives a label a fixed height of the given number of lines, so empty or short text never
        /// changes the block's height.
        /// </summary>
        static Text Fixed(Text label, int lines)
        {
            label.verticalOverflow = VerticalWrapMode.Truncate;
            var element = label.GetComponent<LayoutElement>();
            element.minHeight = element.preferredHeight = JotunnWidgets.LinesHeight(label, lines);
            return label;
        }

        /// <summary>Holds its height steady whether or not buttons are showing in it.</summary>
        RectTransform Slot(Transform parent, float height)
        {
            var slot = ui.Column(parent, "Template actions", 2f);
            var layout = slot.gameObject.AddComponent<LayoutElement>();
            // Both min and preferred are set, so hiding the slot's children leaves its height as
            // it is.
            layout.minHeight = layout.preferredHeight = height;
            return slot;
        }

        /// <summary>An action button whose visibility and state live on its canvas group.</summary>
        CanvasGroup Action(Transform row, string key, string tip, Action click, float width)
        {
            var label = Message.Of(key);
            var button = ui.Button(row, Texts.Get(label), click, width);
            Tip(button, PRILERO.Core.Messages.Tooltip.Of(label, Message.Of(tip)));
            // The canvas group carries the button's visibility, dimming and clickability, all set
            // by Enable.
            return button.gameObject.AddComponent<CanvasGroup>();
        }

        InputField NameField(Transform row, RuleControls rule, string hint)
        {
            var field = ui.Input(row, Texts.Get(hint), rule.NameTyped);
            // Caps the name at 64 characters as it is typed.
            field.characterLimit = 64;
            // The action button is the way to confirm, but Enter should not need the
            // mouse. The input swallows its own keystrokes, so poll the engine.
            field.onEndEdit.AddListener(_ =>
            {
                var input = UnityInput.Current;
                // onEndEdit also fires when focus leaves the field. Checking the key keeps a click
                // elsewhere from submitting the name.
                if (input.GetKeyDown(KeyCode.Return) || input.GetKeyDown(KeyCode.KeypadEnter)) rule.SubmitName();
            });
            return field;
        }

        void Cancel(Transform row, RuleControls rule)
        {
            var button = ui.Button(row, "", rule.CancelName, 30);

            // Drawn rather than written.
            var cross = new GameObject("Cross",
                typeof(RectTransform), typeof(Image));
            var crossRect = cross.transform as RectTransform;
            crossRect.SetParent(button.transform, false);
            crossRect.pivot = crossRect.anchorMin = crossRect.anchorMax = new Vector2(0.5f, 0.5f);
            crossRect.sizeDelta = new Vector2(12, 12);
            var mark = cross.GetComponent<Image>();
            mark.sprite = PanelArt.Cross;
            mark.color = ui.Beige;
            mark.raycastTarget = false;
            Tip(button, PRILERO.Core.Messages.Tooltip.Of(
                Message.Of("prilero_template_name_cancel"),
                Message.Of("prilero_template_name_cancel_tip")));
        }

        protected override void Refresh(RuleControls rule, RulePanelMode mode, bool structural)
        {
            // Outside edit mode, or when templates are not being picked, the section is hidden and
            // nothing else is refreshed.
            var shown = mode == RulePanelMode.Edit && rule.PickingTemplates;
            Show(Root, shown);
            if (!shown)
            {
                // Reset so that reopening the section rebuilds everything and puts the caret back
                // in an open name field, instead of matching keys left from before it closed.
                rowsKey = detailsKey = "\0";
                namingShown = TemplateNaming.None;
                return;
            }

            // Rebuilt only when what is shown can actually have changed.
            var personal = rule.PersonalList;
            var server = rule.ServerList;
            var admin = rule.TemplateAdmin;
            var plugin = Plugin.Instance;
            var selected = rule.SelectedTemplate(out var selectedKind);
            // These are identity hashes, so a list or taxonomy replaced by a new object counts as
            // a change even if its contents compare equal. The selection is part of the key
            // because row colours are set only when the rows are built.
            var rowsNow = $"{RuntimeHelpers.GetHashCode(personal)}|{RuntimeHelpers.GetHashCode(server)}|" +
                $"{admin}|{Texts.Generation}|{RuntimeHelpers.GetHashCode(plugin.RuleTaxonomy)}|" +
                $"{plugin.LoadedCatalog?.Fingerprint}|" +
                (selected == null ? "-" : $"{selectedKind}/{selected.Id}");
            if (rowsNow != rowsKey)
            {
                rowsKey = rowsNow;
                Rows(rule, personal, server, admin);
            }

            // 0 stands for no selection, so clearing the selection still changes the details key.
            var selectedRevision = selected?.Revision ?? 0;

            var waiting = rule.TemplateWaiting;
            // The row key is folded in, so anything that rebuilds the rows also redraws the
            // details. The naming, asking and waiting states and the revision add changes that
            // leave the rows alone.
            var detailsNow = $"{rowsNow}|{rule.Naming}|{rule.Asking}|{waiting}|" +
                $"{rule.CanCopy}|{selectedRevision}";
            if (detailsNow != detailsKey)
            {
                detailsKey = detailsNow;
                Details(rule, selected, selectedKind, personal, server, admin, waiting);
            }

            // After Details, which shows the rename row: a hidden field cannot take the caret.
            Naming(rule);

            Flagged(saveFlag, rule, PRILERO.Core.Interface.PanelControl.Templates);
            Flagged(detailFlag, rule, PRILERO.Core.Interface.PanelControl.Templates);
        }

        void Naming(RuleControls rule)
        {
            var naming = rule.Naming;
            Show(saveRow, naming != TemplateNaming.Save);
            Show(nameRow, naming == TemplateNaming.Save);
            // Row visibility above is set on every refresh, but the text and focus are set only on
            // a change of naming state.
            if (naming == namingShown)
            {
                return;
            }

            // Name the draft and put the caret in it, but only when the field has just
            // opened. Rebuilding it on ordinary keystrokes would steal focus from the
            // person typing.
            namingShown = naming;
            InputField field = naming switch
            {
                TemplateNaming.Save => nameField,
                TemplateNaming.Rename => renameField,
                _ => null
            };
            if (field == null) return;

            field.SetTextWithoutNotify(rule.NameDraft);
            field.ActivateInputField();
            field.Select();
        }

        void Rows(RuleControls rule, PRILERO.Core.Templates.TemplateListRead personal,
            PRILERO.Core.Templates.TemplateListRead server, bool admin)
        {
            JotunnWidgets.Clear(list);
            Rebuilt();

            var personalMessage = Message.Of("prilero_template_personal_heading");
            // Counts 0 when there is no personal list or it has no List, which is why a note
            // follows in those cases.
            Section(personalMessage, personal?.List?.Count ?? 0);
            if (personal == null)
            {
                Note(Message.Of("prilero_edit_no_player"));
            }
            else if (!personal.Writable)
            {
                // The folder could not be reached; an empty heading over nothing
                // would read as "you have no templates".
                Note(Message.Of("prilero_template_personal_unreadable"));
            }
            else if (personal.List.Count == 0)
            {
                Note(Message.Of("prilero_template_personal_none"));
            }
            else
            {
                foreach (var template in personal.List.Templates)
                    Row(rule, template, PRILERO.Core.Templates.TemplateListKind.Personal);
            }

            // Without a server list nothing is drawn - not even a heading.
            if (server == null) return;

            Section(Message.Of("prilero_template_server_heading"), server.List?.Count ?? 0);
            // A server entry without a List means it could not be read, which is told apart from
            // an empty one below.
            if (server.List == null)
            {
                Note(Message.Of("prilero_template_server_unreadable"));
                return;
            }
            if (server.List.Count == 0)
            {
                // Only the admin is offered the wording for an empty server list that fits someone
                // able to fill it.
                Note(Message.Of(admin
                    ? "prilero_template_server_none_admin"
                    : "prilero_template_server_none"));
                return;
            }

            foreach (var template in server.List.Templates)
                Row(rule, template, PRILERO.Core.Templates.TemplateListKind.Server);
        }

        void Section(Message heading, int count)
        {
            var row = ui.Row(list, 6f);
            ui.Label(row, Texts.Get(heading), 15, ui.Orange);

            var counted = ui.Label(row, Texts.Get(H.Count(count)), 13, ui.Faint, false);
            counted.alignment = TextAnchor.MiddleRight;
        }

        void Note(Message text)
        {
            ui.Label(list, Texts.Get(text), 14, ui.Faint);
        }

        void Row(RuleControls rule, PRILERO.Core.Templates.RuleTemplate template,
            PRILERO.Core.Templates.TemplateListKind kind)
        {
            var row = new GameObject("Template " + template.Id,
                typeof(RectTransform), typeof(Image), typeof(Button),
                typeof(VerticalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(list, false);

            var background = row.GetComponent<Image>();
            // The highlight is fixed when the row is built. A change of selection alters the row
            // key and rebuilds the list.
            background.color = rule.IsSelected(kind, template.Id) ? RowChosen : RowBack;
            var button = row.GetComponent<Button>();
            button.targetGraphic = background;
            // Copied to a local so each row's click selects its own id.
            var id = template.Id;
            button.onClick.AddListener(() => rule.SelectTemplate(kind, id));

            var rowLayout = row.GetComponent<VerticalLayoutGroup>();
            rowLayout.padding = new RectOffset(6, 6, 3, 3);
            rowLayout.spacing = 0;
            rowLayout.childControlWidth = rowLayout.childControlHeight = true;
            rowLayout.childForceExpandWidth = true;
            rowLayout.childForceExpandHeight = false;

            // Clipped at the panel edge.
            const float rowTextWidth = 368f;

            // The template's name leads the row; its summary comes after, preceded
            // by what is missing when anything is.
            var name = ui.Label(row.transform, "", 15, ui.Beige);
            name.text = JotunnWidgets.Fit(name, template.Name, rowTextWidth);

            var line = ui.Row(row.transform, 4f);
            // Lets the line shrink to the height of its text instead of the row's usual minimum.
            line.GetComponent<LayoutElement>().minHeight = 0;

            // The missing phrase is measured for this row's text; the summary after
            // it is the part that is squeezed when the line will not fit.
            var missing = rule.MissingParts(template);
            var missingWidth = 0f;
            if (missing.Count != 0)
            {
                var phrase = ui.Label(line, Texts.Plain(H.Missing(missing.Count)), 13, Warning, false);
                // The extra 4 is the line's spacing. For example, a phrase 60 wide gives
                // missingWidth 64, and the summary below gets 368 - 64 = 304.
                missingWidth = JotunnWidgets.LineWidth(phrase, phrase.text) + 4f;
                phrase.GetComponent<LayoutElement>().preferredWidth = missingWidth - 4f;
            }

            var summary = ui.Label(line, "", 13, ui.Faint);
            summary.horizontalOverflow = HorizontalWrapMode.Wrap;
            summary.verticalOverflow = VerticalWrapMode.Truncate;
            // A preferred width of 0 lets the summary take only the room left beside the missing
            // phrase instead of pushing the phrase aside.
            summary.GetComponent<LayoutElement>().preferredWidth = 0;
            summary.text = JotunnWidgets.Fit(summary,
                Texts.Plain(H.Summary(template, kind, RuleControls.TemplateCategoryName)),
                Mathf.Max(1f, rowTextWidth - missingWidth));

            Tip(background, () => Tip(rule, template, kind, missing));
        }

        static PRILERO.Core.Messages.Tooltip Tip(RuleControls rule,
            PRILERO.Core.Templates.RuleTemplate template,
            PRILERO.Core.Templates.TemplateListKind kind,
            PRILERO.Core.Templates.TemplateMissing missing)
        {
            return H.Tip(Texts.Escape(template.Name),
                H.Details(template, kind, RuleControls.TemplateCategoryName,
                    RuleControls.TemplateItemName, RuleControls.TemplateFilters(template)),
                H.MissingLine(missing, Texts.Escape));
        }

        static PRILERO.Core.Messages.Tooltip SelectedTip(RuleControls rule)
        {
            var template = rule.SelectedTemplate(out var kind);
            return template == null
                ? null
                : Tip(rule, template, kind, rule.MissingParts(template));
        }

        void Details(RuleControls rule, PRILERO.Core.Templates.RuleTemplate template,
            PRILERO.Core.Templates.TemplateListKind kind,
            PRILERO.Core.Templates.TemplateListRead personal,
            PRILERO.Core.Templates.TemplateListRead server, bool admin, bool waiting)
        {
            if (template == null)
            {
                Set(title, Texts.Get("prilero_template_details_heading"));
                title.color = ui.Faint;
                Set(details, Texts.Get("prilero_template_details_none"));
                details.color = ui.Faint;
                Set(missing, "");
            }
            else
            {
                // The name leads the block on its own; a server template says so in
                // its title.
                var name = kind == PRILERO.Core.Templates.TemplateListKind.Server
                    ? Texts.Plain(Message.Of("prilero_template_details_server").With("name", template.Name))
                    : template.Name;
                Set(title, JotunnWidgets.Fit(title, name, textWidth));
                title.color = ui.Orange;
                details.color = ui.Beige;
                var description = H.Details(template, kind, RuleControls.TemplateCategoryName,
                    RuleControls.TemplateItemName, RuleControls.TemplateFilters(template));
                Set(details, JotunnWidgets.Fit(details, Texts.Plain(description), textWidth, 2));

                var line = H.MissingLine(rule.MissingParts(template), null);
                Set(missing, line == null ? "" : JotunnWidgets.Fit(missing, Texts.Plain(line), textWidth));
            }

            var asking = rule.AskingText();
            // Renaming needs a selection. Without one, the buttons stay in their slot even if the
            // naming state says Rename.
            var renaming = template != null && rule.Naming == TemplateNaming.Rename;

            // Confirming replaces the buttons in their own slot below the detail
            // block; renaming replaces them too. Neither changes any height.
            Show(buttons, asking == null && !renaming);
            Show(confirm, asking != null);
            Show(renameRow, renaming);
            if (asking != null)
                // The question shares a fixed row with Yes/No, so its width is what
                // is left after those buttons.
                Set(question, JotunnWidgets.Fit(question, Texts.Plain(asking),
                    Mathf.Max(1f, textWidth - 64 - 64 - 8), 2));

            // Apply touches no file, so it has no list or waiting gate. Editing
            // actions depend on which list the selection came from: the personal
            // list when it is writable, the server list when it is writable and no
            // server request is pending.
            var selected = template != null;
            var fromPersonal = selected && kind == PRILERO.Core.Templates.TemplateListKind.Personal;
            var fromServer = selected && kind == PRILERO.Core.Templates.TemplateListKind.Server;
            var personalWritable = personal?.Writable ?? false;
            var serverWritable = server?.Writable == true && !waiting;

            // Server templates can only be edited by the admin, so the editing
            // buttons are hidden for them otherwise.
            var editable = !selected | fromPersonal | admin;

            // Apply is enabled only in edit mode and never hidden.
            Enable(apply, true, selected && rule.Mode == RulePanelMode.Edit);
            // Update also needs rule.CanCopy on top of the write rights that rename and delete
            // need.
            Enable(update, editable, selected && rule.CanCopy && (fromPersonal ? personalWritable : serverWritable));
            Enable(rename, editable, selected && (fromPersonal ? personalWritable : serverWritable));
            Enable(delete, editable, selected && (fromPersonal ? personalWritable : serverWritable));

            // Only a personal template is shared to the server, and only by the admin.
            Enable(share, fromPersonal & admin && server != null, serverWritable);

            // The counterpart of share: a server template copied into the personal
            // list.
            Enable(keep, fromServer, personalWritable);
        }

        void Enable(CanvasGroup group, bool shown, bool on)
        {
            // Alpha 0 hides a button and 0.45 dims a disabled one. The layout is rebuilt only when
            // the alpha actually changes, so unchanged refreshes cost nothing.
            var alpha = !shown ? 0 : on ? 1f : 0.45f;
            if (group.alpha != alpha)
            {
                group.alpha = alpha;
                Rebuilt();
            }

            if (group.interactable != (shown && on))
                group.interactable = shown && on;
            // Raycasts follow visibility alone. A dimmed button still takes the pointer but cannot
            // be pressed, while a hidden one lets clicks through.
            if (group.blocksRaycasts != shown)
                group.blocksRaycasts = shown;
        }
    }
}
