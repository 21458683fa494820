/*
 * Declares node kinds and tree stats; TreeStat lists None first, so default(TreeStat) is None.
 */
namespace Aldemex
{
    public enum NodeKind { Start, Minor, Notable, Keystone }
    public enum TreeStat
    { None, DamagePct, Ignite, Crit, AttackSpeedPct, MaxHp, BurnSlowerPct,
      LightPct, FuelGuardPct, Speed, DashPct, Magnet, WispFuel, RopePct, SlingPct,
      HammerPct, FlailPct, Range, SpellPowerPct, SpellCdPct }
}
