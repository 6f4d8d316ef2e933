/*
 * Keeps an in-memory count per achievement type. TryGetValue leaves current at 0 for an unseen
 * type, so the first ProgressAchievement call stores the amount itself.
 */
using System.Collections.Generic;

namespace UntamedTactics.Overworld.Domain.Other.Achievement
{
    public enum AchievementType
    {
        CritsDone,
        PushMe,
        ParleyUse
    }

    public class AchievementsController
    {
        public Dictionary<AchievementType, int> Progress { get; } = new Dictionary<AchievementType, int>();

        public void ProgressAchievement(AchievementType type, int amount)
        {
            Progress.TryGetValue(type, out var current);
            Progress[type] = current + amount;
        }
    }
}
