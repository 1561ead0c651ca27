/*
 * Loads the plug-in, builds a small world of rocks, deals one pickaxe blow with Left Shift held,
 * and prints how much health each rock lost. The plug-in, the local player, the colliders and the
 * held key all sit in static state, so all of it is in place before Damage runs.
 */
using System;
using UnityEngine;

namespace AOEMining.Example
{
    // Plays the host's part: the loader loads the plug-in, and the game sets up a player and some
    // rocks, holds Left Shift and deals one pickaxe blow on a copper deposit.
    internal static class Program
    {
        private static void Main()
        {
            // The stub's AddComponent runs the plug-in's Awake, if it has one, before returning,
            // so the load happens here, ahead of any blow.
            new GameObject("BepInEx_Manager").AddComponent<AOEMiningPlugin>();

            Player player = new GameObject("Player").AddComponent<Player>();
            player.m_skillFactors[Skills.SkillType.Pickaxes] = 0.5f;
            Player.m_localPlayer = player;

            MineRock5 copper = new GameObject("copper_deposit").AddComponent<MineRock5>();
            Collider struck = AddPart(copper, 0f, 0f);
            AddPart(copper, 1f, 0f);
            MineRock tin = new GameObject("rock_tin").AddComponent<MineRock>();
            AddPart(tin, 0f, 1.5f);
            MineRock blackMetal = new GameObject("rock_blackmetal").AddComponent<MineRock>();
            AddPart(blackMetal, 0f, -1.5f);
            MineRock far = new GameObject("rock_stone").AddComponent<MineRock>();
            AddPart(far, 10f, 0f);

            Input.heldKeys.Add(KeyCode.LeftShift);
            HitData hit = new HitData();
            hit.m_damage.m_pickaxe = 30f;
            hit.m_point = struck.center;
            hit.m_hitCollider = struck;
            hit.m_attacker = player;
            // By the split the tests check, three colliders are in reach: copper's two parts, and
            // tin's, whose surface is 1.0 from the hit point. That gives copper 20, tin 10, and 0
            // to black metal (excluded) and the far rock.
            copper.Damage(hit);

            Console.WriteLine(copper.name + " took " + (100f - copper.m_health));
            foreach (MineRock rock in new[] { tin, blackMetal, far })
            {
                Console.WriteLine(rock.name + " took " + (100f - rock.m_health));
            }
        }

        private static Collider AddPart(MonoBehaviour rock, float x, float y)
        {
            GameObject part = new GameObject(rock.name + "_part");
            part.transform.parent = rock.gameObject.transform;
            Collider collider = part.AddComponent<Collider>();
            collider.center = new Vector3(x, y, 0f);
            collider.radius = 0.5f;
            return collider;
        }
    }
}
