// Stand-in for Zen.ModLib (GUID ZenDragon.Zen.ModLib): the plug-in class, the selection highlight other mods call
// (Zen.Lib.Highlight) and the outline component it puts on a selected piece (Zen.Components.QuickOutline).
// The start has no renderers, so the outline is drawn as a per-object shader override through the game's MaterialMan.
using BepInEx;
using UnityEngine;
using Zen.Components;

namespace Zen.Lib
{
    [BepInPlugin("ZenDragon.Zen.ModLib", "Zen.ModLib", "1.0.0")]
    public sealed class ModLib : BaseUnityPlugin
    {
    }

    /// <summary>Selected pieces show an outline in the colour they were selected with, until unselected or their time runs out.</summary>
    public static class Highlight
    {
        private static readonly Dictionary<Piece, Action> selected = new();

        /// <summary>How many live pieces are selected.</summary>
        public static int Count
        {
            get
            {
                foreach (Piece gone in selected.Keys.Where(x => !x).ToList()) selected.Remove(gone);
                return selected.Count;
            }
        }

        /// <summary>Selects the piece: its outline (added, or the one it has) shows the colour, for that many seconds
        /// (negative: until unselected), seen through walls
        /// or not (the start has no walls); the action runs when the selection ends.</summary>
        public static void Select(Piece piece, float seconds, bool throughWalls, Color color, Action onUnselect)
        {
            QuickOutline outline = piece.GetComponent<QuickOutline>() ?? piece.gameObject.AddComponent<QuickOutline>();
            outline.OutlineColor = color;
            outline.enabled = true;
            outline.Until = seconds < 0f ? float.PositiveInfinity : Time.time + seconds;
            selected[piece] = onUnselect;
        }

        /// <summary>Ends the piece's selection: its outline goes and the selection's action runs.</summary>
        public static void Unselect(Piece piece)
        {
            if (!selected.TryGetValue(piece, out Action done)) return;
            selected.Remove(piece);
            QuickOutline outline = piece ? piece.GetComponent<QuickOutline>() : null;
            if (outline) UnityEngine.Object.Destroy(outline);
            done?.Invoke();
        }
    }
}

namespace Zen.Components
{
    /// <summary>An outline drawn around the object it sits on, in one colour.</summary>
    public sealed class QuickOutline : MonoBehaviour
    {
        private static readonly int outlineColor = "_OutlineColor".GetStableHashCode();
        private Color color = Color.white;

        internal float Until = float.PositiveInfinity;

        public Color OutlineColor
        {
            get => color;
            set
            {
                color = value;
                if (isActiveAndEnabled) Draw();
            }
        }

        private void OnEnable() => Draw();

        private void OnDisable()
        {
            if (MaterialMan.instance) MaterialMan.instance.ResetValue(gameObject, outlineColor);
        }

        private void Update()
        {
            if (Time.time >= Until) Zen.Lib.Highlight.Unselect(GetComponent<Piece>());
        }

        private void Draw()
        {
            if (MaterialMan.instance) MaterialMan.instance.SetValue(gameObject, outlineColor, color, true);
        }
    }
}
