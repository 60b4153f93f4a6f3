// Stand-in for the game: its clock, network roles, agents, damage, hit reactions, game states,
// layers and the cues it shows. The engine-side work is plain; what the game would show or send
// is printed as one line.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Agents;
using Enemies;
using GameData;
using Player;
using SNetwork;
using UnhollowerBaseLib;
using UnityEngine;

public static class Clock
{
    /// <summary>Game time in seconds, advanced by the host's part.</summary>
    public static float Time;
}

public abstract class Dam_SyncedDamageBase
{
    public float Health;
    public float HealthMax;
    /// <summary>Every health value the host sent to the clients, in order.</summary>
    public readonly List<float> SentHealth = new List<float>();

    public abstract Agent GetBaseAgent();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterDamage(float dam) => Health = Math.Max(0f, Health - dam);

    public void SendSetHealth(float health)
    {
        SentHealth.Add(health);
        Console.WriteLine($"[host] sends agent {GetBaseAgent().GlobalID} health {health}");
    }
}

public class Dam_EnemyDamageLimb : Component
{
}

public class Dam_EnemyDamageBase : Dam_SyncedDamageBase
{
    public EnemyAgent Owner;
    public Il2CppReferenceArray<Dam_EnemyDamageLimb> DamageLimbs = new Il2CppReferenceArray<Dam_EnemyDamageLimb>();
    public bool DeathIndicatorShown;

    public override Agent GetBaseAgent() => Owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveSetHealth(float health) => Health = health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletDamage(float dam, Agent sourceAgent, Vector3 position)
    {
        if (SNet.IsMaster)
            RegisterDamage(AgentModifierManager.ApplyModifier(Owner, AgentModifier.ProjectileResistance, dam));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MeleeDamage(float dam, Agent sourceAgent, Vector3 position)
    {
        if (SNet.IsMaster)
            RegisterDamage(AgentModifierManager.ApplyModifier(Owner, AgentModifier.MeleeResistance, dam));
    }
}

public enum eGameStateName { Lobby, Generating, InLevel, ExpeditionFail, ExitLevel, AfterLevel }

public class GameStateManager
{
    public static GameStateManager Current { get; } = new GameStateManager();
    public eGameStateName m_currentStateName = eGameStateName.Lobby;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoChangeState(eGameStateName nextState) => m_currentStateName = nextState;
}

public class LayerManager
{
    public static int LAYER_ENEMY_DEAD;
    public static int LAYER_ENEMY_DAMAGABLE;
    public static int MASK_BULLETWEAPON_PIERCING_PASS;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup()
    {
        LAYER_ENEMY_DEAD = LayerMask.NameToLayer("EnemyDead");
        LAYER_ENEMY_DAMAGABLE = LayerMask.NameToLayer("EnemyDamagable");
        MASK_BULLETWEAPON_PIERCING_PASS = LayerMask.GetMask("EnemyDamagable", "PlayerSynced");
    }
}

public static class PlayerChatManager
{
    public static void PostChatMessageLocaly(SNet_Player fromPlayer, string message, SNet_Player toPlayer = null) => Console.WriteLine($"[chat] {message}");
}

public class CrosshairGuiLayer
{
    public void ShowDeathIndicator(Vector3 position) => Console.WriteLine($"[gui] death indicator at {position}");
}

public static class GuiManager
{
    public static CrosshairGuiLayer CrosshairLayer { get; } = new CrosshairGuiLayer();
}

public class CellSoundPlayer
{
    public void Post(uint eventID, bool isGlobal) => Console.WriteLine($"[sound] event {eventID}");
}

public static class DebugDraw3D
{
    public static void DrawCone(Vector3 from, Vector3 to, float radius, Color color, float duration, string text = "") =>
        Console.WriteLine($"[draw] cone {from} -> {to}, {color}, {duration} s");
}

namespace AK
{
    public static class EVENTS
    {
        public const uint BULLETHITENEMYWEAKSPOTLOCALINDICATOR = 1001;
    }
}

namespace SNetwork
{
    public class SNet_Player
    {
        public PlayerAgent PlayerAgent;
    }

    public static class SNet
    {
        public static bool IsMaster;
        public static SNet_Player LocalPlayer;
    }
}

namespace GameData
{
    public enum AgentModifier { MeleeResistance, ProjectileResistance }
}

namespace Agents
{
    public enum AgentType { Player, Enemy }

    public class Agent : MonoBehaviour
    {
        public int GlobalID;
        public bool IsLocallyOwned;
        public AgentType Type;
    }

    public static class AgentModifierManager
    {
        private static readonly Dictionary<(Agent, AgentModifier), float> resistances = new Dictionary<(Agent, AgentModifier), float>();

        public static void SetResistance(Agent agent, AgentModifier modifier, float scale) => resistances[(agent, modifier)] = scale;

        /// <summary>Scales the value by the agent's resistance for that modifier, 1 where none is set.</summary>
        public static float ApplyModifier(Agent agent, AgentModifier modifier, float value) =>
            value * (resistances.TryGetValue((agent, modifier), out float scale) ? scale : 1f);
    }
}

namespace Enemies
{
    public class EnemyAgent : Agent
    {
        public uint EnemyDataID;
        public Dam_EnemyDamageBase Damage;
        public Vector3 Position;
        public bool m_alive = true;
        public CellSoundPlayer Sound = new CellSoundPlayer();

        /// <summary>An enemy with two limbs on the damageable layer, as the game spawns it.</summary>
        public static EnemyAgent Spawn(int globalID, uint enemyDataID, float health)
        {
            var agent = new GameObject($"Enemy {globalID}").AddComponent<EnemyAgent>();
            agent.GlobalID = globalID;
            agent.EnemyDataID = enemyDataID;
            agent.Type = AgentType.Enemy;
            agent.Damage = new Dam_EnemyDamageBase { Owner = agent, Health = health, HealthMax = health };
            for (int i = 0; i < 2; i++)
            {
                var limb = new GameObject("Limb").AddComponent<Dam_EnemyDamageLimb>();
                limb.gameObject.layer = LayerMask.NameToLayer("EnemyDamagable");
                agent.Damage.DamageLimbs.Add(limb);
            }
            return agent;
        }

        /// <summary>The enemy leaves the game: its object is destroyed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDeSpawn() => Destroy(gameObject);
    }

    public enum ES_HitreactType { Light, Heavy, Death }

    public class ES_Hitreact
    {
        public EnemyAgent m_enemyAgent;
        public float m_endTime;
        public float m_retriggerTime;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoHitReact(int index, ES_HitreactType type, Vector3 direction, float duration)
        {
            m_endTime = Clock.Time + duration;
            m_retriggerTime = m_endTime;
        }
    }
}

namespace Player
{
    public class FPSCamera
    {
        public Vector3 Forward;
        public Vector3 Position;
    }

    public class PlayerAgent : Agent
    {
        public FPSCamera FPSCamera = new FPSCamera();
    }

    public static class PlayerManager
    {
        public static PlayerAgent GetLocalPlayerAgent() => SNet.LocalPlayer?.PlayerAgent;
    }
}

namespace Gear
{
    public class Weapon
    {
        public class WeaponHitData
        {
            public PlayerAgent owner;
            public RaycastHit rayHit;
        }
    }

    public class BulletWeapon
    {
        /// <summary>Where a bullet of this weapon hit; the damage itself comes through BulletDamage.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BulletHit(Weapon.WeaponHitData weaponRayData) => Console.WriteLine($"[gear] bullet hit at {weaponRayData.rayHit.point}");
    }
}
