using System;
using UnityEngine;
using UnityEngine.UI;
using PRILERO.Core.Transfers;

namespace PRILERO.Interface;

/// <summary>
/// What the last run did: a title with a close button, its lines, and a headline where
/// there are more lines than shown. The grouping lives in <see cref="ResultSummary"/>,
/// not here.
/// </summary>
internal sealed class ResultPanel
{
   internal const float Width = 520f;

   private readonly JotunnWidgets ui;
   private readonly RunResults results;
   private readonly RectTransform root;
   private readonly RectTransform lines;
   private readonly Text title;
   private readonly Text more;
   private Canvas canvas;
   /// <summary>
   /// -1 never matches a revision, so the first Show always builds its lines.
   /// </summary>
   private int shown = -1;
   private readonly JotunnWidgets.ScaleWatch scale = new JotunnWidgets.ScaleWatch();

   internal ResultPanel(JotunnWidgets ui, Transform parent, RunResults results)
   {
      this.ui = ui;
      this.results = results;
      root = ui.Panel(parent, Width, "PRILERO result panel");
      // Anchor and pivot at the bottom middle, so the offset counts up from the parent's bottom
      // edge.
      root.anchorMin = root.anchorMax = new Vector2(0.5f, 0f);
      root.pivot = new Vector2(0.5f, 0f);
      // Centred near the bottom of its parent.
      root.anchoredPosition = new Vector2(0f, 170f);
      root.gameObject.SetActive(false);
      try
      {
         RectTransform header = ui.Row(root, 4f);
         title = ui.Label(header, "", 19, ui.Orange, true);
         ui.Button(header, "Close", results.Dismiss, 80f);
         lines = ui.Column(root, "Lines", 2f);
         more = ui.Label(root, "", 15, ui.Faint, true);
      }
      catch
      {
         // Half a panel is of no use.
         UnityEngine.Object.Destroy(root.gameObject);
         // Rethrown so the caller knows there is no panel.
         throw;
      }
   }

   /// <summary>
   /// A destroyed Unity object compares as false, so this turns false once the panel is gone.
   /// </summary>
   internal bool Alive => root;

   /// <summary>
   /// Shows the panel and rebuilds its lines when a new result has been published.
   /// </summary>
   internal void Show()
   {
      if (!root.gameObject.activeSelf)
      {
         root.gameObject.SetActive(true);
         // drawn last, the game's own pieces don't go through it
         root.SetAsLastSibling();
      }
      // Looked up lazily, including inactive parents, since the panel may sit under a canvas that
      // isn't active yet.
      if (!canvas) canvas = root.GetComponentInParent<Canvas>(true);
      // Checked on every show so the panel follows changes to the canvas scale.
      scale.Check(root.gameObject, canvas);
      // Rebuilding only on a new revision keeps the lines from being recreated every frame.
      if (shown == results.Revision) return;
      shown = results.Revision;

      // Show assumes a published result; with none yet, Latest is null and the title line throws.
      ResultSummary result = results.Latest;
      title.text = "PRILERO " + Texts.Get(result.Title).ToLowerInvariant() + " result";
      JotunnWidgets.Clear(lines);
      foreach (ResultLine line in result.Lines)
         ui.Label(lines, Texts.Get(line.Text), 15, line.Kind == ResultKind.Remaining ||
            line.Kind == ResultKind.Refused ? ui.Orange : null, true);
      more.gameObject.SetActive(result.MoreLines != 0);
      if (result.MoreLines != 0) more.text = Texts.Get(result.Headline);
      // Forces the layout now, so the panel's size is right on this frame.
      LayoutRebuilder.ForceRebuildLayoutImmediate(root);
   }

   internal void Hide()
   {
      if (Alive && root.gameObject.activeSelf) root.gameObject.SetActive(false);
   }

   internal void Destroy()
   {
      if (Alive) UnityEngine.Object.Destroy(root.gameObject);
   }
}
