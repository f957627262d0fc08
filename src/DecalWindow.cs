/*
 * Editor window, opened from the application launcher in the VAB and SPH, that holds one pending
 * decal setup (pattern, finish, tile size, thickness, tile shedding) and writes it onto every
 * ModuleAblativeDecal on the ship being edited. Start localizes all labels and keeps only the
 * presets whose finish is enabled. Open seeds the pending values from the ship's first decal.
 * OnGUI draws the window and holds an editor mouse lock while the pointer is over it. ApplyAll
 * pushes the values to each decal and records an editor backup; OnDestroy clears the global
 * highlight, the lock and the button.
 */
using System;
using System.Linq;
using KSP.Localization;
using KSP.UI.Screens;
using UnityEngine;

namespace AblatorDecals
{
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class DecalWindow : MonoBehaviour
    {
        // Application launcher window that applies one decal setup to every
        // ablative decal on the ship being edited.

        private const string L = "#LOC_AblatorDecals_";
        private const string Lock = "AblatorDecalsWindow";      // editor GUI mouse-lock id

        // Selectable patterns
        private static readonly string[] Patterns = { "Hex", "Square" };

        /// <summary>
        /// Localized display names, index-aligned with Patterns, finishes and presetIdx
        /// respectively.
        /// </summary>
        private string[] patternNames, finishNames, presetNames;

        // name, pattern, finish
        private static readonly string[,] AllPresets =
        {
            { "starship",      "Hex",    "Black" },
            { "shuttle",       "Square", "Black" },
            { "shuttle_white", "Square", "White" },
            { "delta",         "Hex",    "Steel" },
        };

        private ApplicationLauncherButton button;
        private bool show;
        /// <summary>
        /// Zero height lets GUILayout.Window size the window to its content.
        /// </summary>
        private Rect rect = new Rect(320f, 140f, 280f, 0f);

        // pending apply (defaults: 10 cm tiles, 2.5 cm thick)
        private int pattern; private int finish;
        private float tileSize = 0.1f, thickness = 0.025f;
        private bool tileShedding;

        /// <summary>
        /// presetIdx maps a preset grid position to its row in AllPresets, since presets with
        /// disabled finishes are skipped.
        /// </summary>
        private string[] finishes; private int[] presetIdx;
        private string titleLabel, patternLabel, finishLabel, tileSizeLabel, thicknessLabel,
                       applyAllLabel, presetsLabel, highlightAllLabel, tileSheddingLabel;
        private bool inputLocked;   // we hold an EDITOR_GUI_MOUSE lock while the pointer is over us

        private void Start()
        {
            // Must run first: finishNames and the preset filter below both read this list.
            finishes = ModuleAblativeDecal.EnabledFinishes();
            patternNames = Patterns.Select(p => Localizer.Format(L + "pattern_" + p.ToLowerInvariant())).ToArray();
            finishNames = finishes.Select(f => Localizer.Format(L + "finish_" + f.ToLowerInvariant())).ToArray();
            titleLabel = Localizer.Format(L + "app_title");
            patternLabel = Localizer.Format(L + "pattern");
            finishLabel = Localizer.Format(L + "finish");
            tileSizeLabel = Localizer.Format(L + "tileSize");
            thicknessLabel = Localizer.Format(L + "thickness");
            applyAllLabel = Localizer.Format(L + "app_applyAll");
            presetsLabel = Localizer.Format(L + "app_presets");
            highlightAllLabel = Localizer.Format(L + "app_highlightAll");
            tileSheddingLabel = Localizer.Format(L + "app_tileShedding");
            // Keeps a preset only if its finish (column 2) is enabled, e.g. with only Black and
            // White enabled, "delta" (Steel) is dropped and presetIdx is {0, 1, 2}.
            presetIdx = Enumerable.Range(0, AllPresets.GetLength(0))
                .Where(i => finishes.Any(f => string.Equals(f, AllPresets[i, 2], StringComparison.OrdinalIgnoreCase))).ToArray();
            presetNames = presetIdx.Select(i => Localizer.Format(L + "preset_" + AllPresets[i, 0])).ToArray();
            // Subscribing and also calling directly covers a launcher that is already ready;
            // AddButton's null check stops a second button.
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            if (ApplicationLauncher.Ready) AddButton();
        }

        private void AddButton()
        {
            if (button != null || ApplicationLauncher.Instance == null) return;
            // dedicated icon; falls back to white if the PNG isn't found
            Texture2D icon = GameDatabase.Instance.GetTexture("AblatorDecals/Icons/AppIcon", false);
            button = ApplicationLauncher.Instance.AddModApplication(
                Open, Close, null, null, null, null,
                ApplicationLauncher.AppScenes.VAB | ApplicationLauncher.AppScenes.SPH,
                icon != null ? icon : Texture2D.whiteTexture);
        }

        private void OnDestroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            // HighlightAll is static, so it would otherwise stay on after this window is gone.
            ModuleAblativeDecal.HighlightAll = false;   // editor-session highlight must not leak
            if (inputLocked) { InputLockManager.RemoveControlLock(Lock); inputLocked = false; }
            if (button != null && ApplicationLauncher.Instance != null)
                ApplicationLauncher.Instance.RemoveModApplication(button);
        }

        private void Open()
        {
            show = true;
            // sync pending state from the current ship's first decal
            var m = Decals().FirstOrDefault();
            if (m == null) return;
            // A value missing from the list gives -1, which Math.Max turns into index 0.
            pattern = Math.Max(0, Array.IndexOf(Patterns, m.PatternValue));
            finish = Math.Max(0, Array.FindIndex(finishes, f => string.Equals(f, m.FinishValue, StringComparison.OrdinalIgnoreCase)));
            tileSize = m.TileSizeValue; thickness = m.ThicknessValue;
            tileShedding = m.TileSheddingValue;
        }
        private void Close()
        {
            show = false;
            if (inputLocked) { InputLockManager.RemoveControlLock(Lock); inputLocked = false; }
        }

        private static System.Collections.Generic.IEnumerable<ModuleAblativeDecal> Decals()
        {
            if (EditorLogic.fetch == null || EditorLogic.fetch.ship == null) return Enumerable.Empty<ModuleAblativeDecal>();
            // Parts without a decal module are skipped, so the sequence can be empty.
            return EditorLogic.fetch.ship.parts.Where(p => p != null).Select(p => p.FindModuleImplementing<ModuleAblativeDecal>()).Where(m => m != null);
        }

        private void OnGUI()
        {
            if (!show) return;
            rect = GUILayout.Window(GetInstanceID(), rect, Draw, titleLabel);
            bool over = rect.Contains(Event.current.mousePosition);
            // The lock changes only on enter/leave transitions, not every frame.
            if (over != inputLocked)
            {   // lock only while the pointer is over us
                if (over) InputLockManager.SetControlLock(ControlTypes.EDITOR_GUI_MOUSE, Lock);
                else InputLockManager.RemoveControlLock(Lock);
                inputLocked = over;
            }
        }

        private void Draw(int id)
        {
            ModuleAblativeDecal.HighlightAll = GUILayout.Toggle(ModuleAblativeDecal.HighlightAll, highlightAllLabel);

            GUILayout.Space(4);
            GUILayout.Label(presetsLabel);
            // Passing -1 each frame leaves nothing selected, so the grid acts as one-shot buttons
            // that return the clicked index once.
            int pick = GUILayout.SelectionGrid(-1, presetNames, 2);
            if (pick >= 0 && pick < presetIdx.Length)
            {
                int pi = presetIdx[pick];
                pattern = Math.Max(0, Array.IndexOf(Patterns, AllPresets[pi, 1]));
                finish = Math.Max(0, Array.FindIndex(finishes, f => string.Equals(f, AllPresets[pi, 2], StringComparison.OrdinalIgnoreCase)));
                // A preset sets pattern and finish and also resets size and thickness to the 10 cm
                // / 2.5 cm defaults.
                tileSize = 0.10f; thickness = 0.025f;
            }

            GUILayout.Label(patternLabel);
            pattern = GUILayout.Toolbar(pattern, patternNames);
            GUILayout.Label(finishLabel);
            // One to three columns, e.g. five finishes give three columns in two rows.
            finish = GUILayout.SelectionGrid(finish, finishNames, Mathf.Min(3, Mathf.Max(1, finishNames.Length)));
            GUILayout.Label(string.Format("{0}: {1:F3} m", tileSizeLabel, tileSize));
            // Snaps to 5 mm steps: 0.1234 × 200 = 24.68, rounds to 25, giving 0.125 m.
            tileSize = Mathf.Round(GUILayout.HorizontalSlider(tileSize, 0.03f, 0.5f) * 200f) / 200f;
            GUILayout.Label(string.Format("{0}: {1:F3} m", thicknessLabel, thickness));
            // Snaps to 1 mm steps within 0.005–0.3 m.
            thickness = Mathf.Round(GUILayout.HorizontalSlider(thickness, 0.005f, 0.3f) * 1000f) / 1000f;
            GUILayout.Space(4);
            tileShedding = GUILayout.Toggle(tileShedding, tileSheddingLabel);
            GUILayout.Space(6);

            if (GUILayout.Button(applyAllLabel)) ApplyAll();
            // Called after the controls so they get clicks first; the rest of the window drags.
            GUI.DragWindow();
        }

        private void ApplyAll()
        {
            bool any = false;
            // An out-of-range finish index, e.g. with no enabled finishes, falls back to "Black".
            string fin = finish >= 0 && finish < finishes.Length ? finishes[finish] : "Black";
            // snapshot the decal list before applying
            foreach (var m in Decals().ToList())
            {
                m.ApplyGlobal(Patterns[pattern], fin, tileSize, thickness);
                m.TileSheddingValue = tileShedding;
                any = true;
            }
            // The editor backup is taken only when at least one decal was changed.
            if (any) EditorLogic.fetch.SetBackup();
        }
    }
}
