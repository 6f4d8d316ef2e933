/*
 * Contract for anything that takes damage or healing. ReceiveDamage defaults to an ability source
 * with no ability and non-pure damage, and RestoreHealth defaults to no ability.
 */
using Nest.Core.Domain;
using UntamedTactics.Domain;

namespace UntamedTactics.Domain
{
    public interface IAttackable
    {
        NestObject SourceComponent { get; }

        void ReceiveDamage(int amount, NestObject source, bool isCrit, DamageType damageType, DamageSourceType damageSourceType = DamageSourceType.Ability, Ability ability = null, bool isPure = false);

        void RestoreHealth(int amount, NestObject source, bool isCrit, Ability ability = null);

        bool IsAlive { get; }
    }
}
