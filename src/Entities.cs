/*
 * Plain data classes for a player's stats, held items, enemies, wisps, shots, effects, corpses and
 * clouds. They hold only public fields with start values. The only code in them is the item lookup
 * in Held.Def and the array setup for Stats.WeaponMult.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Aldemex
{
    public sealed class Stats
    {
        /// <summary>
        /// Hp starts equal to MaxHp and Fuel equal to MaxFuel, so a new Stats begins full.
        /// </summary>
        public float Hp = 10f, MaxHp = 10f;
        public float Fuel = 100f, MaxFuel = 100f;
        public float Dmg = 1f, DmgMult = 1f, Speed = 150f, Range = 52f;
        public float Burn = 1f, SwingCd = 0.55f, Magnet = 80f;
        public float WispFuel = 10f, LightMult = 1f;
        public float DashMult = 1f, SpellPower = 1f, SpellCd = 1f, StaminaCost = 0.9f, StaminaRegen = 0.7f;
        /// <summary>
        /// These fields have no start value, so each begins at 0f.
        /// </summary>
        public float Heal, Ignite, Crit, AttackSpeed, FuelGuard;
        /// <summary>
        /// One entry per item in Items.Count, each set to 1f, so a fresh multiplier leaves values
        /// unchanged; each Stats instance builds its own array.
        /// </summary>
        public float[] WeaponMult = Ones(Items.Count);
        private static float[] Ones(int n) { float[] a = new float[n]; for (int i = 0; i < n; i++) a[i] = 1f; return a; }
    }

    public sealed class Held
    {
        public int Id, Level, Count;
        public float Cd;
        /// <summary>
        /// Looked up through Items.Get on every read and not cached, so changing Id changes Def at
        /// once.
        /// </summary>
        public ItemDef Def { get { return Items.Get(Id); } }
    }

    public sealed class Enemy
    {
        public char Kind;
        public Vector2 P, ChargeDir;
        public float Hp, MaxHp, R;
        public float Cd, Flash, Charge, Phase, Stun, HitCd, Step;
        public float Burn, BurnTick;
        public bool Noticed, Telegraphing, Elite;
        public int Stage;
        public GameObject Go;
        public SpriteRenderer Body, Shadow, BarBg, BarFg;
        public SpriteRenderer[] Eyes;
        public Vector2[] EyeOffsets;
    }

    internal sealed class Wisp
    {
        public Vector2 P;
        public float T;
        public SpriteRenderer Sr;
    }

    internal sealed class Shot
    {
        public Vector2 P, V;
        public float Life, Dmg = 1f;
        public bool Friendly;
        public int Pierce;
        public HashSet<Enemy> Hit;
        public SpriteRenderer Sr;
    }

    internal sealed class Fx
    {
        public Vector2 P, V;
        public float Life, Max, Radius, Angle, Half, Sign;
        public int Type;
        public SpriteRenderer Sr;
        public SpriteRenderer[] Parts;
    }

    internal sealed class Corpse
    {
        public char Kind;
        public Vector2 P;
        public float T;
        public SpriteRenderer Sr;
    }

    internal sealed class Cloud
    {
        public Vector2 P;
        public float Life, R;
        public float Tick;
        public SpriteRenderer Sr;
    }
}
