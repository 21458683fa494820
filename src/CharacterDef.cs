/*
 * Describes one playable lantern character: display text for its identity, abilities and rescue
 * hint, an accent colour, a sprite supplied through a delegate, a stats setup callback, and dash
 * and knife tuning with defaults.
 */
using System;
using UnityEngine;

// A playable lantern.
namespace Aldemex
{
    public sealed class CharacterDef
    {
        public string Id;
        public string Name;
        public string Role;
        public string Specialty;
        public string Passive;
        public string Active;
        public string RescueHint;
        public Color Accent;
        public Func<Sprite> Sprite;
        public bool Playable;
        public Action<Stats> Base;

        public string DashLine;
        public bool DashSlam;
        public bool Steady;

        public float DashTime = 0.14f;
        public int KnifeTargets = 1;
    }
}
