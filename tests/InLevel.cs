using System;
using System.IO;
using BepInEx;
using BepInEx.IL2CPP;
using Enemies;
using EnemyCustomization;
using Player;
using SNetwork;
using UnityEngine;
using Xunit;

// The plug-in's state is static and its patches are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeadBodyFix.Tests
{
    /// <summary>
    /// Loads the plug-ins once through the chainloader, as the loader does, and runs each test as
    /// a client inside a level, which it leaves afterwards.
    /// </summary>
    public abstract class InLevel : IDisposable
    {
        protected const uint RegenType = 7;
        protected static readonly string ConfigFile;
        protected static readonly PlayerAgent Player;
        private static int nextID;

        static InLevel()
        {
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            ConfigFile = Path.Combine(Paths.ConfigPath, "Mibevo.DeadBodyFix.cfg");
            CustomizationAPI.Register(RegenType, "HealthRegenCustom");
            IL2CPPChainloader.Instance.LoadPlugin<CustomizationPlugin>();
            IL2CPPChainloader.Instance.LoadPlugin<EntryPoint>();
            new LayerManager().Setup();
            Player = new GameObject("Player").AddComponent<PlayerAgent>();
            Player.IsLocallyOwned = true;
            SNet.LocalPlayer = new SNet_Player { PlayerAgent = Player };
        }

        protected InLevel()
        {
            SNet.IsMaster = false;
            Clock.Time = 10f;
            GameStateManager.Current.DoChangeState(eGameStateName.InLevel);
        }

        public void Dispose()
        {
            GameStateManager.Current.DoChangeState(eGameStateName.AfterLevel);
            Frame.Run();
        }

        protected static EnemyAgent Spawn(uint type = 1) => EnemyAgent.Spawn(++nextID, type, 100f);

        protected static void Shoot(EnemyAgent enemy, float damage) => enemy.Damage.BulletDamage(damage, Player, enemy.Position);

        /// <summary>The host's death of the enemy arrives; an agent that really died is disabled.</summary>
        protected static ES_Hitreact HostKills(EnemyAgent enemy, bool disabled = true)
        {
            var hitreact = new ES_Hitreact { m_enemyAgent = enemy };
            hitreact.DoHitReact(0, ES_HitreactType.Death, Vector3.up, 2f);
            enemy.enabled = !disabled;
            enemy.m_alive = false;
            return hitreact;
        }

        protected static void Run(float seconds)
        {
            for (int frame = 0; frame < (int)MathF.Round(seconds / 0.01f); frame++)
            {
                Clock.Time += 0.01f;
                Frame.Run();
            }
        }

        protected static bool OnDeadLayer(EnemyAgent enemy) => enemy.Damage.DamageLimbs[0].gameObject.layer == LayerManager.LAYER_ENEMY_DEAD;
    }
}
