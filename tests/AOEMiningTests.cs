/*
 * Checks the mining plug-in against the stubbed game. The plug-in is loaded once; each test then
 * builds rocks whose parts are 0.5-radius spheres and strikes one with a 30-point pickaxe blow
 * from the local player. The split tests expect the blow to be shared equally among colliders in
 * reach of the hit point, with excluded or far rocks untouched. The theory lists blows that must
 * pass through whole.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AOEMining.Tests
{
    public sealed class AOEMiningTests
    {
        private static readonly string LoadOutput;

        private readonly Player _player;

        static AOEMiningTests()
        {
            // The loader creates the plug-in once. A second PatchAll would split every blow twice.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // The stub logger writes to the console, so swapping Console.Out captures the load
            // message. The old writer is restored at once.
            Console.SetOut(output);
            new GameObject("BepInEx_Manager").AddComponent<AOEMiningPlugin>();
            Console.SetOut(console);
            LoadOutput = output.ToString();
        }

        /// <summary>
        /// xUnit runs this before every test. Physics.colliders, Input.heldKeys and
        /// Player.m_localPlayer are static and outlive each test, so they are reset here. That
        /// shared state is also why parallel runs are disabled.
        /// </summary>
        public AOEMiningTests()
        {
            Physics.colliders.Clear();
            Input.heldKeys.Clear();
            Input.heldKeys.Add(KeyCode.LeftShift);
            _player = new GameObject("Player").AddComponent<Player>();
            _player.m_skillFactors[Skills.SkillType.Pickaxes] = 0.5f;
            Player.m_localPlayer = _player;
        }

        [Fact]
        public void LoadingPatchesBothDamageMethodsAndLogs()
        {
            foreach (Type rockType in new[] { typeof(MineRock5), typeof(MineRock) })
            {
                MethodInfo damage = AccessTools.Method(rockType, "Damage");
                // Assert.Single with a predicate fails on zero or on several matching prefixes, so
                // a missing patch and a doubled patch both show.
                Assert.Single(Harmony.GetPatchInfo(damage).Prefixes, patch => patch.owner == AOEMiningPlugin.PluginGuid);
            }

            Assert.Contains("AOEMining 1.0.0 loaded. Hold Left Shift for AOE mining.", LoadOutput);
        }

        [Fact]
        public void BlowOnMineRock5IsSplitAcrossAllowedCollidersInReach()
        {
            MineRock5 copper = new GameObject("rock5_copper").AddComponent<MineRock5>();
            Collider struck = AddPart(copper, 0f, 0f);
            AddPart(copper, 1f, 0f);
            MineRock5 silver = new GameObject("rock5_silver").AddComponent<MineRock5>();
            AddPart(silver, -1.5f, 0f);
            MineRock5 blackMetal = new GameObject("rock5_blackmetal").AddComponent<MineRock5>();
            AddPart(blackMetal, 0f, 1.5f);
            MineRock5 far = new GameObject("rock5_stone").AddComponent<MineRock5>();
            AddPart(far, 10f, 0f);

            copper.Damage(Blow(struck));

            // Three colliders are in reach: copper's two parts and silver's, whose surface lies
            // 1.0 from the hit point. 30 / 3 = 10 each, so copper loses 20 and silver 10. Black
            // metal is just as close but excluded; far's surface is 9.5 away.
            Assert.Equal(80f, copper.m_health);
            Assert.Equal(90f, silver.m_health);
            Assert.Equal(100f, blackMetal.m_health);
            Assert.Equal(100f, far.m_health);
        }

        [Fact]
        public void BlowOnMineRockIsSplitAcrossAllowedCollidersInReach()
        {
            MineRock tin = new GameObject("rock_tin").AddComponent<MineRock>();
            Collider struck = AddPart(tin, 0f, 0f);
            MineRock stone = new GameObject("rock_stone").AddComponent<MineRock>();
            AddPart(stone, 1.5f, 0f);

            tin.Damage(Blow(struck));

            Assert.Equal(85f, tin.m_health);
            Assert.Equal(85f, stone.m_health);
        }

        [Fact]
        public void ShareHandedToTheOtherKindIsNotSplitAgain()
        {
            MineRock5 copper = new GameObject("rock5_copper").AddComponent<MineRock5>();
            Collider copperPart = AddPart(copper, 0f, 0f);
            MineRock sword = new GameObject("ancient_sword").AddComponent<MineRock>();
            Collider swordPart = AddPart(sword, 1.5f, 0f);

            copper.Damage(Blow(copperPart));
            Assert.Equal(85f, copper.m_health);
            Assert.Equal(85f, sword.m_health);

            // Each blow costs each rock 15. If the share handed to the MineRock were split again,
            // the totals would not land on 85 and 70.
            sword.Damage(Blow(swordPart));
            Assert.Equal(70f, copper.m_health);
            Assert.Equal(70f, sword.m_health);
        }

        [Theory]
        [InlineData("no shift")]
        [InlineData("no pickaxe damage")]
        [InlineData("another attacker")]
        [InlineData("excluded rock")]
        [InlineData("unknown rock")]
        [InlineData("lone rock")]
        public void OtherBlowsRunUnchanged(string blow)
        {
            string name = blow == "excluded rock" ? "rock_blackmetal" : blow == "unknown rock" ? "unknown_deposit" : "rock_stone";
            foreach (bool multiPart in new[] { true, false })
            {
                // Cleared on each pass so the first pass's colliders are not in reach on the
                // second.
                Physics.colliders.Clear();
                GameObject rockObject = new GameObject(name);
                MonoBehaviour rock = multiPart ? rockObject.AddComponent<MineRock5>() : rockObject.AddComponent<MineRock>();
                Collider struck = AddPart(rock, 0f, 0f);
                // Made in every case so its health can be asserted. For lone rock it gets no
                // collider, leaving only the struck part in reach.
                MineRock neighbour = new GameObject("rock_tin").AddComponent<MineRock>();
                if (blow != "lone rock")
                {
                    AddPart(neighbour, 1.5f, 0f);
                }

                HitData hit = Blow(struck);
                // With blunt added, the check covers the whole blow: 30 + 10 = 40 lost, or 10 when
                // the pickaxe damage is 0.
                hit.m_damage.m_blunt = 10f;
                if (blow == "no shift")
                {
                    Input.heldKeys.Clear();
                }
                else if (blow == "no pickaxe damage")
                {
                    hit.m_damage.m_pickaxe = 0f;
                }
                else if (blow == "another attacker")
                {
                    hit.m_attacker = new GameObject("Other").AddComponent<Player>();
                }

                MineRock5 rock5 = rock as MineRock5;
                if (rock5 != null)
                {
                    rock5.Damage(hit);
                }
                else
                {
                    ((MineRock)rock).Damage(hit);
                }

                float health = rock5 != null ? rock5.m_health : ((MineRock)rock).m_health;
                Assert.Equal(100f - hit.m_damage.m_pickaxe - hit.m_damage.m_blunt, health);
                Assert.Equal(100f, neighbour.m_health);
            }
        }

        [Fact]
        public void RadiusGrowsWithPickaxeSkill()
        {
            MineRock stone = new GameObject("rock_stone").AddComponent<MineRock>();
            Collider struck = AddPart(stone, 0f, 0f);
            MineRock tin = new GameObject("rock_tin").AddComponent<MineRock>();
            AddPart(tin, 3f, 0f);

            _player.m_skillFactors[Skills.SkillType.Pickaxes] = 0f;
            stone.Damage(Blow(struck));
            // At skill 0, tin's surface lies 2.5 from the hit point and gets nothing. At skill 1
            // it is reached and takes 30 / 2 = 15.
            Assert.Equal(100f, tin.m_health);

            _player.m_skillFactors[Skills.SkillType.Pickaxes] = 1f;
            stone.Damage(Blow(struck));
            Assert.Equal(85f, tin.m_health);
        }

        [Fact]
        public void ColliderWhoseBoundsAloneTouchTheRadiusGetsNoShare()
        {
            _player.m_skillFactors[Skills.SkillType.Pickaxes] = 0f;
            MineRock stone = new GameObject("rock_stone").AddComponent<MineRock>();
            Collider struck = AddPart(stone, 0f, 0f);
            MineRock tin = new GameObject("rock_tin").AddComponent<MineRock>();
            AddPart(tin, 1.2f, 0f);
            MineRock copper = new GameObject("rock_copper").AddComponent<MineRock>();
            AddPart(copper, 1.15f, 1.15f);

            // Tin's surface is 0.7 away, so it gets a share. Copper's box corner (0.65, 0.65) is
            // about 0.92 away, so OverlapSphere can return it, but its sphere surface is about
            // 1.13 away.
            stone.Damage(Blow(struck));

            Assert.Equal(85f, stone.m_health);
            Assert.Equal(85f, tin.m_health);
            Assert.Equal(100f, copper.m_health);
        }

        /// <summary>
        /// The part is a child of the rock, so a parent-chain lookup from the collider reaches the
        /// rock.
        /// </summary>
        private static Collider AddPart(MonoBehaviour rock, float x, float y)
        {
            GameObject part = new GameObject(rock.name + "_part");
            part.transform.parent = rock.gameObject.transform;
            Collider collider = part.AddComponent<Collider>();
            collider.center = new Vector3(x, y, 0f);
            collider.radius = 0.5f;
            return collider;
        }

        private HitData Blow(Collider struck)
        {
            HitData hit = new HitData();
            hit.m_damage.m_pickaxe = 30f;
            hit.m_point = struck.center;
            hit.m_hitCollider = struck;
            hit.m_attacker = _player;
            return hit;
        }
    }
}
