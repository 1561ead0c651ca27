/*
 * Splits a local player's pickaxe hit across several nearby ore rocks while Left Shift is held.
 * Harmony prefixes on MineRock5.Damage and MineRock.Damage check each hit for the key, damage
 * type, attacker and rock name, then gather colliders within a radius that grows with pickaxe
 * skill. The hit's pickaxe damage is divided evenly among those colliders, each gets its own
 * Damage call with a fresh HitData, and the intercepted call is skipped. Two static flags, set
 * only during that loop, make the re-entered prefixes pass the split hits through unchanged.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AOEMining
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class AOEMiningPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "AOEMining";
        public const string PluginName = "AOEMining";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Tokens are matched as substrings of the lowercased identity from GetIdentity, so "rock"
        /// alone admits any name containing it; the case-insensitive comparer only governs
        /// membership of the set itself.
        /// </summary>
        private static readonly HashSet<string> AllowedTokens = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "stone", "rock", "copper", "tin", "silver", "flametal",
            "blackmarble", "black_marble", "black marble", "marble",
            "ancient sword", "ancientsword", "sword", "swordmistlands", "swordmist", "mistlands"
        };

        /// <summary>
        /// Checked before any allowed token, so an identity containing both "blackmetal" and "rock"
        /// is rejected.
        /// </summary>
        private static readonly string[] ExplicitExclusions =
        {
            "blackmetal", "black_metal", "obsidian", "muddy", "muddy_scrap", "scrapiron"
        };

        /// <summary>
        /// Shared by both prefixes; either one being true means a redistribution loop is running
        /// and incoming Damage calls must not be split again.
        /// </summary>
        private static bool _redistributingMineRock;
        private static bool _redistributingMineRock5;

        private void Awake()
        {
            // PatchAll applies every [HarmonyPatch] class in this assembly, which here means the
            // two nested Damage prefixes.
            Harmony harmony = new Harmony(PluginGuid);
            harmony.PatchAll();
            Logger.LogInfo("AOEMining 1.0.0 loaded. Hold Left Shift for AOE mining.");
        }

        private static bool IsShiftHeld()
        {
            return Input.GetKey(KeyCode.LeftShift);
        }

        private static float GetRadius()
        {
            // Without a local player the radius falls back to the minimum of 1.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return 1f;
            }

            float pickaxeSkill;
            try
            {
                // Any exception while reading the skill counts as no skill, which gives the radius
                // of 1.
                pickaxeSkill = player.GetSkillFactor(Skills.SkillType.Pickaxes);
            }
            catch
            {
                pickaxeSkill = 0f;
            }

            // Maps a skill factor of 0..1 linearly onto a radius of 1..4; for example, a factor of
            // 0.5 gives 2.5, and out-of-range factors are clamped first.
            return Mathf.Lerp(1f, 4f, Mathf.Clamp01(pickaxeSkill));
        }

        private static bool IsPickaxeHit(HitData hit)
        {
            // Only hits with positive pickaxe damage are split.
            return hit != null && hit.m_damage.m_pickaxe > 0f;
        }

        private static bool IsLocalPlayerHit(HitData hit)
        {
            if (Player.m_localPlayer == null)
            {
                return false;
            }

            try
            {
                // Compared by reference; an exception from GetAttacker counts as not the local
                // player, so the hit goes through unsplit.
                return hit.GetAttacker() == Player.m_localPlayer;
            }
            catch
            {
                return false;
            }
        }

        private static string GetIdentity(MonoBehaviour rock)
        {
            if (rock == null)
            {
                return string.Empty;
            }

            // The object name, GameObject name and the component's m_name are joined and
            // lowercased so one Contains check covers all three; a null rock yields an empty
            // identity, which matches no token.
            string rockName = rock.name ?? string.Empty;
            string goName = rock.gameObject != null ? rock.gameObject.name ?? string.Empty : string.Empty;
            string configName = string.Empty;

            MineRock mineRock = rock as MineRock;
            if (mineRock != null)
            {
                configName = mineRock.m_name ?? string.Empty;
            }

            MineRock5 mineRock5 = rock as MineRock5;
            if (mineRock5 != null)
            {
                configName = mineRock5.m_name ?? string.Empty;
            }

            return (rockName + " | " + goName + " | " + configName).ToLowerInvariant();
        }

        private static bool IsAllowedRock(MonoBehaviour rock)
        {
            string identity = GetIdentity(rock);

            foreach (string exclusion in ExplicitExclusions)
            {
                if (identity.Contains(exclusion))
                {
                    return false;
                }
            }

            if (identity.Contains("sword"))
            {
                return true;
            }

            foreach (string token in AllowedTokens)
            {
                if (identity.Contains(token))
                {
                    return true;
                }
            }

            return false;
        }

        private static MonoBehaviour GetRock(Collider collider)
        {
            if (collider == null)
            {
                return null;
            }

            // MineRock5 is looked up first, so a hierarchy holding both components resolves to the
            // MineRock5.
            MineRock5 rock5 = collider.GetComponentInParent<MineRock5>();
            if (rock5 != null)
            {
                return rock5;
            }

            return collider.GetComponentInParent<MineRock>();
        }

        private static Vector3 GetHitPoint(HitData hit)
        {
            return hit.m_point;
        }

        private static List<Collider> FindTargets(HitData originalHit)
        {
            List<Collider> result = new List<Collider>();
            HashSet<int> seen = new HashSet<int>();
            float radius = GetRadius();
            Vector3 hitPoint = GetHitPoint(originalHit);
            Collider[] colliders = Physics.OverlapSphere(hitPoint, radius);

            foreach (Collider collider in colliders)
            {
                if (collider == null)
                {
                    continue;
                }

                MonoBehaviour rock = GetRock(collider);
                if (rock == null || !IsAllowedRock(rock))
                {
                    continue;
                }

                // Compares squared distances, for example radius 2 against a limit of 4, which
                // avoids a square root.
                Vector3 closest = collider.ClosestPoint(hitPoint);
                if ((closest - hitPoint).sqrMagnitude > radius * radius)
                {
                    continue;
                }

                // Instance IDs deduplicate colliders so each one receives at most one share.
                int id = collider.GetInstanceID();
                if (seen.Add(id))
                {
                    result.Add(collider);
                }
            }

            // The struck collider is put first if the sphere did not already return it; it skips
            // the rock filter here, and it always counts toward the caller's divisor.
            if (originalHit.m_hitCollider != null && seen.Add(originalHit.m_hitCollider.GetInstanceID()))
            {
                result.Insert(0, originalHit.m_hitCollider);
            }

            return result;
        }

        private static HitData CreateDistributedHit(HitData original, float pickaxeDamage, Collider target)
        {
            // Only pickaxe damage is set on the new hit, so other damage types on the original are
            // not passed on; the point is moved to the spot on the target nearest the original
            // point.
            HitData copy = new HitData();
            copy.m_damage.m_pickaxe = pickaxeDamage;
            copy.m_point = target != null ? target.ClosestPoint(original.m_point) : original.m_point;
            copy.m_hitCollider = target;
            copy.m_dir = original.m_dir;
            copy.m_attacker = original.m_attacker;
            copy.m_pushForce = original.m_pushForce;
            copy.m_toolTier = original.m_toolTier;
            return copy;
        }

        [HarmonyPatch(typeof(MineRock5), "Damage")]
        private static class MineRock5DamagePatch
        {
            private static bool Prefix(MineRock5 __instance, HitData hit)
            {
                // Returning true lets the game's Damage run normally; both patches' flags are
                // tested so split hits from either loop pass through.
                if (_redistributingMineRock5 || _redistributingMineRock || !IsShiftHeld())
                {
                    return true;
                }

                if (!IsPickaxeHit(hit) || !IsLocalPlayerHit(hit))
                {
                    return true;
                }

                if (!IsAllowedRock(__instance))
                {
                    return true;
                }

                List<Collider> targets = FindTargets(hit);
                // One target means only the struck collider is present, so the original hit runs
                // untouched.
                if (targets.Count <= 1)
                {
                    return true;
                }

                // Even split over all targets: 30 pickaxe damage across 3 colliders gives 10 each;
                // the divisor also counts any target later skipped for lacking a rock component.
                float share = hit.m_damage.m_pickaxe / targets.Count;
                // This flag is set before the distributed Damage calls, because each of them
                // re-enters a prefix. While it is true, both prefixes pass those calls straight through
                // instead of splitting again. The finally block always clears it, even if a Damage
                // call throws.
                _redistributingMineRock5 = true;

                try
                {
                    foreach (Collider target in targets)
                    {
                        // Each target is resolved back to its rock and dispatched by concrete
                        // type, so a hit on a MineRock5 can spread onto MineRock objects and the
                        // reverse.
                        MonoBehaviour rock = GetRock(target);
                        if (rock == null)
                        {
                            continue;
                        }

                        HitData copy = CreateDistributedHit(hit, share, target);
                        MineRock5 mineRock5 = rock as MineRock5;
                        if (mineRock5 != null)
                        {
                            mineRock5.Damage(copy);
                            continue;
                        }

                        MineRock mineRock = rock as MineRock;
                        if (mineRock != null)
                        {
                            mineRock.Damage(copy);
                        }
                    }
                }
                finally
                {
                    _redistributingMineRock5 = false;
                }

                // Returning false skips the original Damage call, since the struck collider is
                // among the targets and took its share in the loop.
                return false;
            }
        }

        [HarmonyPatch(typeof(MineRock), "Damage")]
        private static class MineRockDamagePatch
        {
            private static bool Prefix(MineRock __instance, HitData hit)
            {
                // Same gate as the MineRock5 prefix with the two flags in the opposite order;
                // either flag being set passes the call through.
                if (_redistributingMineRock || _redistributingMineRock5 || !IsShiftHeld())
                {
                    return true;
                }

                if (!IsPickaxeHit(hit) || !IsLocalPlayerHit(hit))
                {
                    return true;
                }

                if (!IsAllowedRock(__instance))
                {
                    return true;
                }

                List<Collider> targets = FindTargets(hit);
                if (targets.Count <= 1)
                {
                    return true;
                }

                float share = hit.m_damage.m_pickaxe / targets.Count;
                // Only this patch's flag is set, yet the MineRock5 prefix reads it too, so split
                // hits landing on either rock type are not split again.
                _redistributingMineRock = true;

                try
                {
                    foreach (Collider target in targets)
                    {
                        MonoBehaviour rock = GetRock(target);
                        if (rock == null)
                        {
                            continue;
                        }

                        HitData copy = CreateDistributedHit(hit, share, target);
                        MineRock5 mineRock5 = rock as MineRock5;
                        if (mineRock5 != null)
                        {
                            mineRock5.Damage(copy);
                            continue;
                        }

                        MineRock mineRock = rock as MineRock;
                        if (mineRock != null)
                        {
                            mineRock.Damage(copy);
                        }
                    }
                }
                finally
                {
                    // Cleared in finally so a throwing Damage call cannot leave splitting
                    // permanently disabled.
                    _redistributingMineRock = false;
                }

                // Skips the original MineRock.Damage; the struck collider took its share in the
                // loop.
                return false;
            }
        }
    }
}
