using Jotunn.Entities;

namespace AlviLin
{
    /// <summary>
    /// Cancels all fall damage while active.
    /// </summary>
    public sealed class SE_RampFall : StatusEffect
    {
        public override void ModifyFallDamage(float baseDamage, ref float damage)
        {
            damage = 0f;
        }
    }
}
