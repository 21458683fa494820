using UnityEngine;
namespace Aldemex
{
    public sealed class SkillNode
    {
        public int Id;
        public int Cost;
        public NodeKind Kind;
        public string Name;
        public string Desc;
        public TreeStat Stat;
        public float Value;
        /// <summary>
        /// Parent, Branch and Keystone each hold a node id or -1. Check for -1 before using one as
        /// an index.
        /// </summary>
        public int Parent = -1;        // -1 for none
        public int Branch = -1;         // -1 for none
        public int Keystone = -1;       // -1 for none
        public Vector2 Pos;
    }
}
