/*
 * Checks the plug-in's jobs from the outside as a client in a level, or as the host where a test
 * sets SNet.IsMaster. Covered: loading, prediction of local kills, reconciliation with host
 * health, ping sampling, rollback, the host's resend timing, cleanup on leaving the level, and
 * despawn. Each test reads Deadbody_Manager's static fields. The tests rely on InLevel's
 * constructor and Dispose, which reset the clock and role and leave the level so that this state
 * starts empty.
 */
using System.IO;
using System.Linq;
using Agents;
using BepInEx.IL2CPP;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Player;
using SNetwork;
using UnityEngine;
using Xunit;

namespace DeadBodyFix.Tests
{
    public class JobTests : InLevel
    {
        [Fact]
        public void LoadRegistersTheMonitorAppliesThePatchesAndWritesTheConfig()
        {
            Assert.True(ClassInjector.IsTypeRegisteredInIl2Cpp(typeof(Deadbody_Moniter)));
            // Nine methods are expected to carry patches owned by the plug-in's Harmony ID.
            Assert.Equal(9, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("Mibevo.DeadBodyFix")));
            Assert.Contains("DEBUG MODE = false", File.ReadAllText(ConfigFile));
        }

        [Fact]
        public void DebugModeIsReadFromTheConfigFile()
        {
            string text = File.ReadAllText(ConfigFile);
            File.WriteAllText(ConfigFile, text.Replace("DEBUG MODE = false", "DEBUG MODE = true"));
            // The patches are removed first, so reloading applies them once rather than on top of
            // the existing ones.
            new Harmony("Mibevo.DeadBodyFix").UnpatchAll("Mibevo.DeadBodyFix");
            try
            {
                IL2CPPChainloader.Instance.LoadPlugin<EntryPoint>();
                Assert.True(Deadbody_Manager.isDebug);
            }
            finally
            {
                // The file and the flag are restored in finally, so later tests run without debug
                // mode even if the assertion fails.
                File.WriteAllText(ConfigFile, text);
                Deadbody_Manager.isDebug = false;
            }
        }

        [Fact]
        public void AnEnemyTypeWithHealthRegenerationIsNeverPredicted()
        {
            var enemy = Spawn(RegenType);
            // The shot deals 150 against 100 health, yet the enemy stays damageable because its
            // type was registered with HealthRegenCustom.
            Shoot(enemy, 150f);
            Assert.False(OnDeadLayer(enemy));
        }

        [Fact]
        public void LocalHitsThatReachTheHealthPredictTheKill()
        {
            var enemy = Spawn();
            enemy.Damage.DamageLimbs[1].gameObject.active = false;
            AgentModifierManager.SetResistance(enemy, AgentModifier.ProjectileResistance, 0.5f);
            var otherPlayer = new GameObject("Other player").AddComponent<PlayerAgent>();
            // The 500 from another player is not counted. The local 150, scaled by the 0.5
            // resistance, counts 75, which is below 100.
            enemy.Damage.BulletDamage(500f, otherPlayer, enemy.Position);
            Shoot(enemy, 150f);
            Assert.False(OnDeadLayer(enemy));

            // Melee has no resistance set, so ApplyModifier scales it by 1: 75 + 30 = 105 reaches
            // the 100 health.
            enemy.Damage.MeleeDamage(30f, Player, enemy.Position);
            Assert.True(OnDeadLayer(enemy));
            // The inactive second limb is expected to stay on the damageable layer.
            Assert.Equal(LayerManager.LAYER_ENEMY_DAMAGABLE, enemy.Damage.DamageLimbs[1].gameObject.layer);
            Assert.True(enemy.Damage.DeathIndicatorShown);
            // With no ping samples yet, the forecast window is MAX_MS_ALLOWED.
            Assert.Equal(Clock.Time + Deadbody_Manager.MAX_MS_ALLOWED, Deadbody_Manager.checkForecastTime[enemy.GlobalID]);
        }

        [Fact]
        public void HostHealthUpdatesReconcileThePendingDamage()
        {
            var enemy = Spawn();
            int id = enemy.GlobalID;
            Shoot(enemy, 60f);
            // The host's drop from 100 to 70 covers 30 of the 60 pending, leaving 30 pending.
            enemy.Damage.ReceiveSetHealth(70f);
            Assert.Equal((70f, 30f), (Deadbody_Manager.localHealth[id], Deadbody_Manager.localDamage[id]));

            Clock.Time += 1f;
            // A second later, pending is expected to be 0, not 30 − 20 = 10.
            enemy.Damage.ReceiveSetHealth(50f);
            Assert.Equal((50f, 0f), (Deadbody_Manager.localHealth[id], Deadbody_Manager.localDamage[id]));

            // Host health rising from 50 to 60 is expected to stop checks for this enemy and count
            // one error.
            enemy.Damage.ReceiveSetHealth(60f);
            Assert.False(Deadbody_Manager.canCheck[id]);
            Assert.Equal(1, Deadbody_Manager.totalError);
        }

        [Fact]
        public void DeathFromTheHostSamplesThePingExtendsTheHitReactAndProtectsAutoFire()
        {
            var solo = Spawn();
            Shoot(solo, 100f);
            Clock.Time += 0.1f;
            HostKills(solo);
            Assert.Equal(1, Deadbody_Manager.msCheckNum);
            // One sample taken 0.1 s after the kill gives 0.1 × 1.05 + 0.02 = 0.125.
            Assert.Equal(0.1f * 1.05f + 0.02f, Deadbody_Manager.msCheck, 3);

            var hit = Spawn();
            Shoot(hit, 50f);
            Clock.Time += 0.2f;
            // HostKills passes a 2 s duration, yet the end time is expected to be only 0.2 s
            // ahead. The dead layer is expected even though 50 damage predicted no kill.
            var hitreact = HostKills(hit);
            Assert.Equal(Clock.Time + 0.2f, hitreact.m_endTime);
            Assert.True(OnDeadLayer(hit));

            var autoFire = Spawn();
            Shoot(autoFire, 50f);
            Clock.Time += 0.05f;
            HostKills(autoFire);
            // A death 0.05 s after a non-lethal hit is expected to leave the layer alone, until
            // the next local shot of 1 damage moves it.
            Assert.False(OnDeadLayer(autoFire));
            Shoot(autoFire, 1f);
            Assert.True(OnDeadLayer(autoFire));
        }

        [Fact]
        public void AnAgentStillEnabledASecondAfterItsDeathIsPutBack()
        {
            var dead = Spawn();
            var alive = Spawn();
            HostKills(dead);
            // Both are on the dead layer at first. After 110 frames, only the agent still enabled
            // is expected to be back on the damageable layer.
            HostKills(alive, disabled: false);
            Assert.True(OnDeadLayer(alive));
            Run(1.1f);
            Assert.True(OnDeadLayer(dead));
            Assert.False(OnDeadLayer(alive));
        }

        [Fact]
        public void APredictionWithNoDeathIsRolledBackAndThirtyErrorsStopPrediction()
        {
            var enemy = Spawn();
            enemy.Damage.ReceiveSetHealth(40f);
            // The host's 40 makes the local 50 a predicted kill. When no death follows within 0.6
            // s, the layer and health 100 are expected back, with one error counted.
            Shoot(enemy, 50f);
            Assert.True(OnDeadLayer(enemy));
            Run(0.6f);
            Assert.False(OnDeadLayer(enemy));
            Assert.Equal(100f, enemy.Damage.Health);
            Assert.Equal(1, Deadbody_Manager.totalError);

            // Thirty errors are expected to stop prediction: 150 against 100 no longer moves the
            // layer.
            Deadbody_Manager.totalError = 30;
            var next = Spawn();
            Shoot(next, 150f);
            Assert.False(OnDeadLayer(next));
        }

        [Fact]
        public void TheHostSendsAtOnceThenOnceMoreForAChangeWithinTenMilliseconds()
        {
            SNet.IsMaster = true;
            var enemy = Spawn();
            // The first change is expected to be sent at once (90). The one 5 ms later is held and
            // expected to be sent within the next two frames (80). After 0.05 s more, a change is
            // again sent at once (70).
            enemy.Damage.RegisterDamage(10f);
            Clock.Time += 0.005f;
            enemy.Damage.RegisterDamage(10f);
            Assert.Equal(new[] { 90f }, enemy.Damage.SentHealth);
            Run(0.02f);
            Assert.Equal(new[] { 90f, 80f }, enemy.Damage.SentHealth);
            Run(0.05f);
            enemy.Damage.RegisterDamage(10f);
            Assert.Equal(new[] { 90f, 80f, 70f }, enemy.Damage.SentHealth);

            // An enemy type with health regeneration is never predicted, but is resent the same.
            var regen = Spawn(RegenType);
            // The same timing is expected for the regenerating type.
            regen.Damage.RegisterDamage(10f);
            Clock.Time += 0.005f;
            regen.Damage.RegisterDamage(10f);
            Run(0.02f);
            Assert.Equal(new[] { 90f, 80f }, regen.Damage.SentHealth);
        }

        [Fact]
        public void LeavingTheLevelClearsAllStateAndOutsideALevelMonitorsDoNothing()
        {
            var enemy = Spawn();
            Shoot(enemy, 50f);
            Deadbody_Manager.totalError = 5;
            GameStateManager.Current.DoChangeState(eGameStateName.ExitLevel);
            // One frame in ExitLevel is expected to empty the tracked enemies, zero the errors,
            // and remove the monitor component.
            Frame.Run();
            Assert.Empty(Deadbody_Manager.client);
            Assert.Equal(0, Deadbody_Manager.totalError);
            Assert.Null(enemy.gameObject.GetComponent<Deadbody_Moniter>());

            GameStateManager.Current.DoChangeState(eGameStateName.Lobby);
            var outside = Spawn();
            // In the lobby, the prediction still moves the layer, but the 0.6 s rollback is
            // expected not to happen.
            Shoot(outside, 150f);
            Run(0.6f);
            Assert.True(OnDeadLayer(outside));
        }

        [Fact]
        public void ThePiercingMaskLetsBulletsThroughTheDeadLayer()
        {
            new LayerManager().Setup();
            // The stub's Setup sets only bits 6 and 7, giving a mask of 192. The bit for the dead
            // layer, index 8 in the layer table, has to come from the plug-in.
            Assert.NotEqual(0, LayerManager.MASK_BULLETWEAPON_PIERCING_PASS & 1 << LayerManager.LAYER_ENEMY_DEAD);
        }

        [Fact]
        public void DespawnRemovesTheEnemysState()
        {
            var enemy = Spawn();
            Shoot(enemy, 50f);
            // No frame runs after the deferred destroy, so the entry is expected to go during
            // OnDeSpawn itself.
            enemy.OnDeSpawn();
            Assert.False(Deadbody_Manager.client.ContainsKey(enemy.GlobalID));
        }
    }
}
