// Stand-in for the game's run, difficulty, endings, built-in content and language table: not the real RoR2.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum DifficultyIndex { Easy, Normal, Hard }

    public partial class DifficultyDef
    {
        public readonly float scalingValue;
        public DifficultyDef(float scalingValue) { this.scalingValue = scalingValue; }
    }

    public static partial class DifficultyCatalog
    {
        private static readonly DifficultyDef[] defs = { new DifficultyDef(1f), new DifficultyDef(2f), new DifficultyDef(3f) };
        public static DifficultyDef GetDifficultyDef(DifficultyIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
    }

    public partial class RunReport
    {
        public GameEndingDef gameEnding;
    }

    /// The current run: exists while its object lives. The host ends it with BeginGameOver.
    public partial class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run, RunReport> onClientGameOverGlobal;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;

        private void OnEnable() => instance = this;
        private void OnDisable() { if (instance == this) instance = null; }

        /// <summary>
        /// Fires onClientGameOverGlobal at once with a report that holds only the ending. In the
        /// game the event arrives through the game-over flow and carries a much fuller report.
        /// </summary>
        public void BeginGameOver(GameEndingDef gameEndingDef)
            => onClientGameOverGlobal?.Invoke(this, new RunReport { gameEnding = gameEndingDef });
    }

    public static partial class RoR2Content
    {
        private static T Make<T>(string name, Action<T> setup) where T : ScriptableObject
        {
            var asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            setup(asset);
            return asset;
        }

        public static partial class Buffs
        {
            public static readonly BuffDef HiddenInvincibility = Make<BuffDef>("bdHiddenInvincibility", b =>
                b.iconSprite = Sprite.Create(new Texture2D(2, 2, TextureFormat.RGBA32, false), new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f)));
        }

        public static partial class GameEndings
        {
            public static readonly GameEndingDef MainEnding = Make<GameEndingDef>("MainEnding", g => { g.isWin = true; g.cachedName = "MainEnding"; });
            public static readonly GameEndingDef ObliterationEnding = Make<GameEndingDef>("ObliterationEnding", g => g.cachedName = "ObliterationEnding");
        }
    }

    public partial class Language
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out var text) ? text : token;
        internal static void SetString(string token, string text) => strings[token] = text;
    }
}
