/*
 * Holds the tuning values for combat, AI scoring, turns and difficulty, plus a few helpers that
 * apply them. GetGearScaling turns a hero's abilities and runes into a small integer score.
 * CalculateScaleFactor combines the per-stat growth table with the difficulty multipliers to give
 * a level multiplier for one stat. The two damage helpers add or subtract and clamp the result to
 * 0..9999.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;
using Nest.Core.Util;

namespace UntamedTactics.Domain
{
	/// <summary>
	/// This file contains a list of constants that define how Untamed works.  
	/// 
	/// We use these constants to help with game design and allow modders to adjust 
	/// content easier.
	/// </summary>
	public static class GlobalSettings
	{
		public const int CollisionDamage = 7;

		// the damage multipliers for Elements
		public const double ResistanceModifier = 0.5;
		public const double WeaknessModifier = 1.5;
		public const double ImmuneModifier = 0;

        public static int GetGearScaling(Hero hero)
        {
            int score = 0;
            float gemScore = 0;
            // Each ability that passes the Gem check adds 0.4 to the gem total.
            hero.Abilities.ForEach(x =>
            {
                if (x.Gem == "")
                    gemScore += 0.4f;
            });
            float runeScore = 0;
            // Rune weights by rarity are Common 0.5, Rare 0.75 and Epic 1; any other rarity adds
            // nothing.
            hero.Runes.ForEach(x =>
            {
                if (x.Rarity == Rarity.Common)
                    runeScore += 0.5f;
                else if (x.Rarity == Rarity.Rare)
                    runeScore += 0.75f;
                else if (x.Rarity == Rarity.Epic)
                    runeScore++;
            });
            // The sum is scaled by 0.15 and the cast truncates, so the score stays 0 until the
            // total reaches about 6.67. Seven Epic runes give 7 × 0.15 = 1.05, so 1, while two
            // Epic and one Rare give 2.75 × 0.15 ≈ 0.41, so 0.
            score = (int)((runeScore + gemScore) * GearScoreScaleMultiplier);
            return score;
        }

        public const double GearScoreScaleMultiplier = 0.15;

        /// <summary>
        /// Only stats named here are scaled by CalculateScaleFactor; any other name gets a factor
        /// of 1.
        /// </summary>
        public static List<string> Scaling_ScalableFactors = new List<string>()
        {
            "MaxHealth",
            "Attack",
            "Defense",
            "Dodge",
            "CritChance",
            "CritDamage",
            "Speed"
        };

        /// <summary>
        /// Per-level growth for each scalable stat. Dodge and CritDamage are set to 0, so their
        /// factor stays 1 at every level. A scalable stat missing from this table falls back to
        /// Scaling_DefaultScaleFactorPerLevel.
        /// </summary>
        public static Dictionary<string, double> Scaling_ScaleFactorsPerLevel = new Dictionary<string, double>()
        {
            { "MaxHealth", HealthScaleFactorPerLevel },
            { "Attack", Scaling_DefaultScaleFactorPerLevel },
            { "Defense", Scaling_DefaultScaleFactorPerLevel },
            { "Dodge", 0 },
            { "Speed", Scaling_DefaultScaleFactorPerLevel },
            { "CritChance", CriticalHitScaleFactorPerLevel },
            { "CritDamage", 0 },
        };
        
        /// <summary>
        /// Returns 1 + growth × level, multiplied by a difficulty multiplier for some stat and
        /// difficulty pairs. Difficulty 0 scales both Attack and Defense by the easy attack
        /// multiplier, and MaxHealth by the easy health one. Difficulties 1 to 3 apply multipliers
        /// only to Attack and MaxHealth. Every other pair, including Defense above difficulty 0 and
        /// any difficulty outside 0..3, gets the plain growth.
        /// </summary>
        public static double CalculateScaleFactor(string statName, int level, int difficulty = 1)
        {
            if (!Scaling_ScalableFactors.Contains(statName))
            {
                return 1;
            }

            double scaleFactor = Scaling_DefaultScaleFactorPerLevel;
            if (Scaling_ScaleFactorsPerLevel.ContainsKey(statName))
            {
                scaleFactor = Scaling_ScaleFactorsPerLevel[statName];
            }
			// Example: MaxHealth at level 4 on difficulty 2 gives (1 + 0.35 × 4) × 1.25 = 2.4 ×
			// 1.25 = 3.0. Speed at level 5 on any difficulty gives 1 + 0.2 × 5 = 2.0.
			if (difficulty == 0 && (statName == "Attack" || statName == "Defense"))
				return (1 + scaleFactor * level) * GlobalSettings.EasyLevelAttackMultiplier;
			else if (difficulty == 0 && statName == "MaxHealth")
				return (1 + scaleFactor * level) * GlobalSettings.EasyLevelHealthMultiplier;
			else if (difficulty ==1 && statName == "Attack")
				return (1 + scaleFactor * level) * GlobalSettings.NormalLevelAttackMultiplier;
			else if (difficulty ==1 && statName == "MaxHealth")
				return (1 + scaleFactor * level) * GlobalSettings.NormalLevelHealthMultiplier;
			else if (difficulty ==2 && statName == "Attack")
				return (1 + scaleFactor * level) * GlobalSettings.HardLevelAttackMultiplier;
			else if (difficulty ==2 && statName == "MaxHealth")
				return (1 + scaleFactor * level) * GlobalSettings.HardLevelHealthMultiplier;
			else if (difficulty ==3 && statName == "Attack")
				return (1 + scaleFactor * level) * GlobalSettings.VeryHardLevelAttackMultiplier;
			else if (difficulty ==3 && statName == "MaxHealth")
				return (1 + scaleFactor * level) * GlobalSettings.VeryHardLevelHealthMultiplier;
			else
                return 1 + scaleFactor * level;
        }
        public const double Scaling_DefaultScaleFactorPerLevel = 0.2;


        public const double BaseDamageMultiplier = 1.1;
		public const double HealthScaleFactorPerLevel = 0.35;
		public const double DamageScaleFactorPerLevel = 0.4;
		public const double DamageScaleFactorDoTsPerLevel = 0.75;

        public const double AttributeScaleFactorPerLevel = 0.2;
        public const double BuffScaleFactorPerLevel = 0.5;
		/// <summary>
		/// CritChance growth: at level 10 the factor is 1 + 0.05 × 10 = 1.5.
		/// </summary>
		public const double CriticalHitScaleFactorPerLevel = .05;
		public const double BaseHealingMultiplier = 1.0;
		public const double HealingAttackMultiplier = 0.5;

		public const double MinionDamageMultiplier = 1.1;
		public const double MinionHealthMultiplier = 1.3;

		public const double PoisonDamageScaling = 1.5;

		public const int EliteLevelScaling = 1;
		public const double EliteHealthBonus = 1.3;

		public const int EliteRuneAmount = 1;
		public const int VeryHardEliteRuneAmount = 2;

		#region AI Scoring

		/// <summary>
		/// The AI score weights are written as multiples of 100. A summon (60000) is sixty times a
		/// killing blow (1000).
		/// </summary>
		public const double AIScore_StatusEffect = 100 * 20;
		public const double AIScore_DamagePoint = 100 * 2;
		public const double AIScore_HealPoint = 65;
		public const double AIScore_PushPoint = 100 * 5;
		public const double AIScore_SummonUnit = 100 * 600;
		public const double AIScore_KillingBlow = 100 * 10;

		public const double AIScore_PositionImportance = 0.7;

		public const double AIScore_UtilityImportance = 1;

		public const double AIScore_PositiveTile = 500;
		public const double AIScore_DamagingTile = -10000;
		public const double AIScore_NegativeTile = -2500;
		public const double AIScore_ProximityValue = 500;

		#endregion

		#region Turns

		public const int SleepRange = 10;

		#endregion

		public const int ParleyMeterFillPerPower = 1;

		public const int ParleyBarFillMax = 15;

		public const int PowerHeroGainPerTurn = 3;

		public const int PowerHeroMax = 5;

		/// <summary>
		/// different difficulty setting HP/DMG scaling
		/// </summary>
		public const double EasyLevelHealthMultiplier = 0.75;
		public const double EasyLevelAttackMultiplier = 0.75;

		public const double NormalLevelHealthMultiplier = 1.0;
		public const double NormalLevelAttackMultiplier = 1.0;

		public const double HardLevelHealthMultiplier = 1.25;
		public const double HardLevelAttackMultiplier = 1.3;

		public const double VeryHardLevelHealthMultiplier = 1.5;
		public const double VeryHardLevelAttackMultiplier = 1.7;

        /// <summary>
        /// These constant rules are for our three main player types.
        /// </summary>
        public const double DamageMultiplier_Beginner = 0.75;
        public const double HealthMultiplier_Beginner = 0.75;

        public const double DamageMultiplier_Expert = 1.15;
        public const double HealthMultiplier_Expert = 1.10;

        public const double DamageMultiplier_Tactian = 1.25;
        public const double HealthMultiplier_Tactician = 1.15;

		/// <summary>
		/// Damage is equal to the amount minus the target defense, limited to 0..9999.
		/// </summary>
		/// <param name="amount"></param>
		/// <param name="defense"></param>
		/// <returns></returns>
		public static int CalculateDamageAfterDefense(int amount, int defense) {
            // Example: amount 12 against defense 15 gives -3, which is clamped to 0, so high
            // defense never turns into healing.
            return Mathf.Clamp(amount - defense, 0, 9999);
		}

        public static int CalculateDamage(int amount, int attack) {
            // Attack is added, not multiplied. For example, 9000 + 1500 is clamped to 9999, and a
            // negative sum becomes 0.
            return Mathf.Clamp(amount + attack, 0, 9999);
		}
	}
}
