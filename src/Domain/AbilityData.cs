/*
 * Exposes an ability's numeric id, string id, description and tags from message data, plus a plain
 * record describing one effect's type, repeat count, inflict chance, range, target side and
 * status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Domain;
using UntamedTactics.Overworld.Domain.GameDesign;

namespace UntamedTactics.Domain
{
    [Serializable]
	public class AbilityData : MessageData
    {
		public int Id;
		
		public string AbilityId;

		public string Description;
		public List<string> Tags => HasAttribute("Tags") ? GetValue<List<string>>("Tags") : ValueOf<List<string>>("Tags");
		/// <summary>
		/// True only when the tag list holds both "Self" and "AoE"; a null or empty tag list gives
		/// false.
		/// </summary>
		public bool IsSelfAoE => Tags != null && Tags.Any() && Tags.Contains("Self") && Tags.Contains("AoE");
    }

	public class AbilityEffect
	{
		public AbilityEffectType Effect;
		public int RepeatCount = 1;
		public int InflictChance = 100;
		public bool IsForSelf;
		public int RangeMin;
		public int RangeMax;
		public string DataObjectReference;
		public StatusEffectInflict Status;
	}
}
