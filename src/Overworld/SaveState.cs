using System.Collections.Generic;
using UntamedTactics.Overworld.Domain.GameDesign.Battle;

namespace UntamedTactics.Overworld.Domain.SaveState
{
    public class Session
    {
        public int LevelScaleFactor { get; set; }
        /// <summary>
        /// 0 to 3; 2 or more selects the *Advanced abilities and runes.
        /// </summary>
        public int CurrentDifficultyFactor { get; set; }
        public Party Party { get; set; } = new Party();
    }

    public class Party
    {
        public List<Hero> Heroes { get; set; } = new List<Hero>();
    }
}
