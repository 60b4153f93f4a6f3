// The host's part: loads the plug-ins as the loader does, then plays one level around them
// through the game's stand-ins, printing after each step what the game now shows.
using System;
using System.IO;
using System.Linq;
using Agents;
using BepInEx;
using BepInEx.IL2CPP;
using DeadBodyFix;
using Enemies;
using EnemyCustomization;
using Gear;
using Player;
using SNetwork;
using UnityEngine;

Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");
// Enemy type 7 gets the HealthRegenCustom customization, which makes the enemy spawned with type 7
// in the fourth scene the regenerating one.
CustomizationAPI.Register(7, "HealthRegenCustom");
IL2CPPChainloader.Instance.LoadPlugin<CustomizationPlugin>();
IL2CPPChainloader.Instance.LoadPlugin<EntryPoint>();
// Show compares against LayerManager.LAYER_ENEMY_DEAD, which stays 0 until Setup fills it in.
new LayerManager().Setup();
var player = new GameObject("Player").AddComponent<PlayerAgent>();
player.IsLocallyOwned = true;
player.FPSCamera = new FPSCamera { Position = new Vector3(0, 1.6f, -5f), Forward = new Vector3(0, 0, 2f) };
// PlayerManager.GetLocalPlayerAgent reads SNet.LocalPlayer and gives null until this is set.
SNet.LocalPlayer = new SNet_Player { PlayerAgent = player };
var gun = new BulletWeapon();
GameStateManager.Current.DoChangeState(eGameStateName.InLevel);
Run(1f);

Console.WriteLine("> A local bullet hit and a melee hit kill an enemy; the host's death follows 0.1 s later.");
var killed = EnemyAgent.Spawn(1, 1, 100f);
// The session is a client, so the stub's BulletDamage and MeleeDamage leave Health at 100. Only
// the plug-in's prediction can react to the 60 + 50 = 110 damage.
Shoot(killed, 60f);
killed.Damage.MeleeDamage(50f, player, killed.Position);
Show(killed);
Run(0.1f);
// This mirrors a host-confirmed death, the same steps InLevel.HostKills takes: a Death hit react,
// then a disabled, not-alive agent.
new ES_Hitreact { m_enemyAgent = killed }.DoHitReact(0, ES_HitreactType.Death, Vector3.up, 1f);
killed.enabled = false;
killed.m_alive = false;
Run(1.2f);
Show(killed);
// msCheck is in seconds and is multiplied by 1000 to print milliseconds.
Console.WriteLine($"> ping: {Deadbody_Manager.msCheckNum} sample, average window {Deadbody_Manager.msCheck * 1000:0} ms");

Console.WriteLine("> A predicted kill that the host never confirms.");
var survivor = EnemyAgent.Spawn(2, 1, 100f);
Shoot(survivor, 120f);
Show(survivor);
Run(0.6f);
Show(survivor);

Console.WriteLine("> The host sends a lower health, then a higher one.");
var healed = EnemyAgent.Spawn(3, 1, 100f);
healed.Damage.ReceiveSetHealth(80f);
healed.Damage.ReceiveSetHealth(90f);
Show(healed);

Console.WriteLine("> An enemy of the regenerating type is hit past its health.");
var regenerating = EnemyAgent.Spawn(4, 7, 100f);
Shoot(regenerating, 150f);
Show(regenerating);

Console.WriteLine("> As the host: two health changes within 0.01 s.");
// From here on, the session is the host, so RegisterDamage lowers Health: 100, then 90, then 80.
SNet.IsMaster = true;
var hosted = EnemyAgent.Spawn(5, 1, 100f);
hosted.Damage.RegisterDamage(10f);
Clock.Time += 0.005f;
hosted.Damage.RegisterDamage(10f);
Run(0.05f);
Show(hosted);

Console.WriteLine("> One enemy despawns, then the level is left.");
// Destroy is deferred, so the object goes in the first of the two frames that Run(0.02f) plays.
killed.OnDeSpawn();
GameStateManager.Current.DoChangeState(eGameStateName.AfterLevel);
Run(0.02f);
var enemies = new[] { killed, survivor, healed, regenerating, hosted };
Console.WriteLine($"> tracked enemies: {Deadbody_Manager.client.Count}, monitors: {enemies.Count(e => e.gameObject.GetComponent<Deadbody_Moniter>() != null)}");

void Shoot(EnemyAgent enemy, float damage)
{
    gun.BulletHit(new Weapon.WeaponHitData { owner = player, rayHit = new RaycastHit { point = enemy.Position } });
    enemy.Damage.BulletDamage(damage, player, enemy.Position);
}

void Run(float seconds)
{
    // Rounding the quotient keeps float error from dropping a frame. For example, 0.1 s gives
    // exactly 10 frames.
    for (int frame = 0; frame < (int)MathF.Round(seconds / 0.01f); frame++)
    {
        Clock.Time += 0.01f;
        Frame.Run();
    }
}

void Show(EnemyAgent enemy)
{
    // Only the first limb is checked, which stands for the whole enemy.
    string layer = enemy.Damage.DamageLimbs[0].gameObject.layer == LayerManager.LAYER_ENEMY_DEAD ? "dead" : "damageable";
    Console.WriteLine($"> enemy {enemy.GlobalID}: {layer} layer, health {enemy.Damage.Health}/{enemy.Damage.HealthMax}");
}
