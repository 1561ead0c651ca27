// Stand-in for the game, a host program that is not rebuilt: a plain replacement with only what the
// plug-in calls and what a host needs to set a world up. A rock's Damage lowers its health by the
// blow's pickaxe and blunt damage, blunt standing for the damage types that are not split.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
}

public class Player : Character
{
    public static Player m_localPlayer;

    // The skill factors (0 to 1) that the host sets. A skill that is not set reads 0.
    public readonly Dictionary<Skills.SkillType, float> m_skillFactors = new Dictionary<Skills.SkillType, float>();

    public float GetSkillFactor(Skills.SkillType skillType)
    {
        m_skillFactors.TryGetValue(skillType, out float factor);
        return factor;
    }
}

public class Skills
{
    public enum SkillType
    {
        Pickaxes
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_pickaxe;
        public float m_blunt;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Collider m_hitCollider;
    public Character m_attacker;
    public float m_pushForce;
    public int m_toolTier;

    public Character GetAttacker()
    {
        return m_attacker;
    }
}

public class MineRock : MonoBehaviour
{
    public string m_name = string.Empty;
    public float m_health = 100f;

    // Kept out of line so that a patch on it always runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.m_pickaxe + hit.m_damage.m_blunt;
    }
}

public class MineRock5 : MonoBehaviour
{
    public string m_name = string.Empty;
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.m_pickaxe + hit.m_damage.m_blunt;
    }
}
