/*
 * Predicts enemy deaths on a non-host client by moving an enemy's limbs to the dead-enemy layer
 * once its locally counted damage reaches its locally known health, and on the host resends enemy
 * health to clients whenever it changes. The melee and bullet postfixes add resisted damage to
 * per-enemy totals and call checkLocalDamage, which changes the layer and sets a forecast
 * deadline. Health updates from the host in ReceiveSetHealth and death hit-reacts in DoHitReact
 * reconcile that prediction. A Deadbody_Moniter component, attached per enemy by checkOrAdd, polls
 * the deadlines each frame and undoes a prediction that the host never confirmed. All state lives
 * in static dictionaries keyed by GlobalID; RemoveID drops one enemy's entries when its component
 * is destroyed, and clearAll drops all of them when the level ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.IL2CPP;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using AK;
using Agents;
using Enemies;
using GameData;
using SNetwork;
using Il2CppInterop.Runtime.Injection;
using Player;


namespace DeadBodyFix
{
    /// <summary>
    /// The soft dependency lets this plugin load without EEC, but orders it after EEC when EEC is
    /// present, so EECUtil can find it in the chainloader.
    /// </summary>
    [BepInPlugin("Mibevo.DeadBodyFix", "DeadBodyFix", "1.7.1")]
    [BepInDependency(EECUtil.PLUGIN_GUID, flags: BepInDependency.DependencyFlags.SoftDependency)]
    public class EntryPoint : BasePlugin
    {
        /// <summary>
        /// Read only once, in Load; its value is copied into Deadbody_Manager.isDebug, so later
        /// edits to the entry have no effect.
        /// </summary>
        public static ConfigEntry<bool> config_debug { get; private set; }
        private Harmony m_Harmony;

        public override void Load()
        {
            // Must run before any patch can call checkOrAdd, because checkOrAdd adds
            // Deadbody_Moniter with AddComponent and the IL2CPP runtime needs the injected type
            // registered first.
            ClassInjector.RegisterTypeInIl2Cpp<Deadbody_Moniter>();

            m_Harmony = new Harmony("Mibevo.DeadBodyFix");
            // Applies every [HarmonyPatch] class in this assembly.
            m_Harmony.PatchAll();

            // saveOnInit writes the file when it is created, so the default entry shows up on
            // disk.
            ConfigFile configFile = new ConfigFile(Path.Combine(BepInEx.Paths.ConfigPath, "Mibevo.DeadBodyFix.cfg"), saveOnInit: true);
            config_debug = configFile.Bind<bool>("DEV", "DEBUG MODE", false, "Show Damage Info and Death Markers.");
            Deadbody_Manager.isDebug = config_debug.Value;
            Logs.Info("OK");

            // Reading IsLoaded runs EECUtil's static constructor if nothing has touched EECUtil
            // yet; that constructor does the reflection lookup.
            if (EECUtil.IsLoaded)
            {
                Logs.Info("Loaded with EEC!");
            }
        }


    }

    /// <summary>
    /// Routes all of the plugin's logging through one ManualLogSource. Verbose and Debug both write
    /// at debug level, while Info writes at message level.
    /// </summary>
    internal static class Logs
    {
        private static readonly BepInEx.Logging.ManualLogSource _logger;

        /// <summary>
        /// Runs on first use of Logs and registers the source with BepInEx so that its output
        /// appears in the log.
        /// </summary>
        static Logs()
        {
            _logger = new BepInEx.Logging.ManualLogSource("Mibevo.DeadBodyFix");
            BepInEx.Logging.Logger.Sources.Add(_logger);
        }


        /// <summary>
        /// Calls ToString on the argument, so a null message throws NullReferenceException.
        /// </summary>
        private static string Format(object msg) => msg.ToString();
        public static void Info(object data) => _logger.LogMessage(Format(data));
        public static void Verbose(object data) { _logger.LogDebug(Format(data)); }
        public static void Debug(object data) => _logger.LogDebug(Format(data));
        public static void Error(object data) => _logger.LogError(Format(data));
    }

    /// <summary>
    /// Binds EEC's static HasCustomization method by reflection into a typed delegate, so this
    /// plugin needs no compile-time reference to EEC. When EEC is absent or the binding fails,
    /// IsLoaded stays false.
    /// </summary>
    public static class EECUtil
    {
        /// <summary>
        /// CreateDelegate succeeds only if the target method's parameters and return type match
        /// this signature.
        /// </summary>
        public delegate bool TryGetDelegate(uint enemyID, string customizationTypeName);

        public const string PLUGIN_GUID = "GTFO.EECustomization";
        /// <summary>
        /// Set to true only after the delegate is bound, so callers check it before calling
        /// HasCustomization.
        /// </summary>
        public static bool IsLoaded { get; private set; } = false;
        private static readonly TryGetDelegate _HasCustomization;

        static EECUtil()
        {
            // Looks the plugin up by its GUID in the chainloader's table of loaded plugins.
            bool IsEECExists = IL2CPPChainloader.Instance.Plugins.TryGetValue(PLUGIN_GUID, out var pluginInfo);
            if (IsEECExists)
            {
                try
                {
                    var assembly = pluginInfo?.Instance?.GetType()?.Assembly;
                    if (assembly == null)
                        throw new Exception("Assembly is Missing!");
                    var types = assembly.GetTypes();
                    // Matches the type by its simple name alone, without checking its namespace.
                    var CustomizationAPI = types.First(t => t.Name == "CustomizationAPI");
                    if (CustomizationAPI == null)
                        throw new Exception("Unable to Find CustomizationAPI Class");
                    var HasCustomization = CustomizationAPI.GetMethod("HasCustomization", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                    _HasCustomization = (TryGetDelegate)HasCustomization.CreateDelegate(typeof(TryGetDelegate));
                    if (_HasCustomization == null)
                        throw new Exception("Unable to Find HasCustomization");
                    // Reached only after every earlier step succeeds; any exception skips it and
                    // leaves IsLoaded false.
                    IsLoaded = true;
                    Logs.Info("Checked EEC");
                }
                catch (Exception e)
                {
                    // The error is logged and not rethrown, so the plugin keeps working without
                    // the per-type check.
                    Logs.Error($"Exception thrown while reading data from EECustomization:\n{e}");
                }

            }
        }

        /// <summary>
        /// Callers must check IsLoaded first, because _HasCustomization stays null when binding
        /// failed. checkOrAdd does this.
        /// </summary>
        public static bool HasCustomization(uint enemyID, string customizationTypeName)
        {
            return _HasCustomization(enemyID, customizationTypeName);
        }
    }

    /// <summary>
    /// Runs on the host after each RegisterDamage and pushes the enemy's new health to clients. It
    /// sends at most once per 0.01 s per enemy and defers any change that arrives sooner.
    /// </summary>
    [HarmonyPatch(typeof(Dam_SyncedDamageBase), nameof(Dam_SyncedDamageBase.RegisterDamage))]
    internal static class Patch_RegisterDamage
    {
        /// <summary>
        /// HarmonyWrapSafe catches and logs exceptions thrown by the postfix, so they do not reach
        /// the game's damage code.
        /// </summary>
        [HarmonyWrapSafe]
        public static void Postfix(Dam_SyncedDamageBase __instance)
        {

            // Applies only on the host, only to enemies and only while health is above 0, so a
            // killing blow never triggers a resend.
            if (SNet.IsMaster && __instance.GetBaseAgent().Type == AgentType.Enemy && __instance.Health > 0)
            {
                int ID = __instance.GetBaseAgent().GlobalID;
                // Initial values of 0 ensure that the first hit counts as a change and is sent at
                // once.
                if (!lastHostHealth.ContainsKey(ID))
                {
                    lastHostHealth[ID] = 0;
                    lastSendTime[ID] = 0;
                    laterSendTime[ID] = 0;
                    SyncedDamageBase[ID] = __instance; 
                    // The enemy's Deadbody_Moniter runs the delayed send in sendhealth.
                    Deadbody_Manager.checkOrAdd(__instance.GetBaseAgent().TryCast<EnemyAgent>(), __instance.HealthMax);
                }
                // Sends nothing when RegisterDamage left the health unchanged.
                if (lastHostHealth[ID] != __instance.Health)
                {
                    lastHostHealth[ID] = __instance.Health;
                    // A value of -1 marks a pending deferred send. While a send is pending, new
                    // changes only update lastHostHealth, because sendhealth reads the live Health
                    // when it fires.
                    if (lastSendTime[ID] != -1)
                    {
                        // Example: last send at t=5.000 and a hit at 5.004 gives 0.004, which is
                        // not above 0.01. The send is then deferred to 5.014, and Update fires it
                        // on the first frame at or after that time.
                        if (Clock.Time - lastSendTime[ID] > 0.01f)
                        {
                            lastSendTime[ID]=Clock.Time;
                            __instance.SendSetHealth(__instance.Health);
                            if (Deadbody_Manager.isDebug)
                            { 
                                Logs.Info($"send {ID} health: {__instance.Health}"); 
                            }
                        }
                        else
                        {
                            lastSendTime[ID] = -1;
                            laterSendTime[ID] = Clock.Time + 0.01f;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Performs the deferred send that Update triggers. Setting lastSendTime to the current
        /// time also clears the -1 pending marker, so RegisterDamage can send directly again, and
        /// setting laterSendTime to 0 stops Update from repeating the call. For an enemy at 0
        /// health nothing is sent and the state is left as it is.
        /// </summary>
        public static void sendhealth(int id)
        {
            if (SNet.IsMaster)
            {
                if (SyncedDamageBase[id].Health > 0)
                {
                    lastSendTime[id] = Clock.Time;
                    laterSendTime[id] = 0;
                    SyncedDamageBase[id].SendSetHealth(SyncedDamageBase[id].Health);
                    if (Deadbody_Manager.isDebug)
                    {
                        Logs.Info($"later send {id} health:{SyncedDamageBase[id].Health}");
                    }
                }
                
            }
        }

        /// <summary>
        /// Host-side state per GlobalID: the last health seen, the last send time (-1 while a
        /// deferred send is pending), the deferred send time (0 when none is pending) and the
        /// damage component to send from. All four entries are added together and removed together.
        /// </summary>
        public static Dictionary<int, float> lastHostHealth = new Dictionary<int, float>(); 
        public static Dictionary<int, float> lastSendTime = new Dictionary<int, float>();
        public static Dictionary<int, float> laterSendTime = new Dictionary<int, float>();
        public static Dictionary<int, Dam_SyncedDamageBase> SyncedDamageBase = new Dictionary<int, Dam_SyncedDamageBase>();
    }



    /// <summary>
    /// Runs on clients after each health update from the host and reconciles that health with the
    /// locally predicted damage.
    /// </summary>
    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.ReceiveSetHealth))]
    internal static class Patch_ReceiveSetHealth
    {
        [HarmonyWrapSafe]
        public static void Postfix(Dam_EnemyDamageBase __instance)
        {

            if (!SNet.IsMaster)
            {
                int ID = __instance.Owner.GlobalID;
                
                // When this is the first time the enemy is seen, it is tracked with the host's
                // reported health instead of HealthMax.
                Deadbody_Manager.checkOrAdd(__instance.Owner, __instance.Health);

                // Skipped once the enemy is already predicted dead, once its death has arrived, or
                // once prediction is disabled for it.
                if (!Deadbody_Manager.hasChange[ID] && !Deadbody_Manager.hasRecvDead[ID] && Deadbody_Manager.canCheck[ID])
                {
                    // Host health should only fall. A rise means the local record is unreliable,
                    // and prediction for this enemy is switched off.
                    if (__instance.Health <= Deadbody_Manager.localHealth[ID])
                    {
                        // Within msCheck of the last local hit, the host's value may already
                        // include some of that damage. The confirmed part is taken off the pending
                        // damage so it is not counted twice. Example: local health 100, pending
                        // 30, host reports 80, so real damage is 20, local health becomes 80 and
                        // pending becomes 10.
                        if (Deadbody_Manager.lastHit[ID] > 0 && (Clock.Time - Deadbody_Manager.lastHit[ID]) < Deadbody_Manager.msCheck)
                        {
                            float realDamage=Deadbody_Manager.localHealth[ID] - __instance.Health;
                            Deadbody_Manager.localHealth[ID] = __instance.Health;
                            Deadbody_Manager.localDamage[ID] -= realDamage;
                            // Clamps at 0 when the host removed more health than was pending, as
                            // happens when other sources also dealt damage.
                            if ( Deadbody_Manager.localDamage[ID] < 0)
                            {
                                Deadbody_Manager.localDamage[ID] = 0;
                            }
                        }
                        else
                        {
                            // Outside the window, all earlier local hits are assumed to be
                            // reflected in the host value, so pending damage is reset.
                            Deadbody_Manager.localHealth[ID] = __instance.Health;
                            Deadbody_Manager.localDamage[ID] = 0;
                        }
                    }
                    else
                    {
                        // Nothing sets canCheck back to true for this ID, so prediction stays off
                        // until its entries are removed. totalError is shared across all enemies,
                        // and the hit patches stop predicting once it reaches 30.
                        Deadbody_Manager.canCheck[ID] = false;
                        Deadbody_Manager.totalError += 1;
                        Logs.Error($"[{Deadbody_Manager.totalError}]Received ID:{ID} health is great than last health (last:{Deadbody_Manager.localHealth[ID]}, now:{__instance.Health}).");
                        if (Deadbody_Manager.isDebug)
                        {
                            PlayerChatManager.PostChatMessageLocaly(SNet.LocalPlayer, "<#F00>" + $"ID:{ID} lastHP:{Deadbody_Manager.localHealth[ID]} < now:{__instance.Health}.");
                        }
                    }
                }

            }
        }
    }

    /// <summary>
    /// Counts melee damage toward a local death prediction. It applies on a client when the
    /// attacker is locally owned, and in debug mode it applies always, including on the host.
    /// </summary>
    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.MeleeDamage))]
    internal static class Patch_MeleeDamage
    {
        [HarmonyWrapSafe]
        public static void Postfix(Dam_EnemyDamageBase __instance, float __0, Agent __1, Vector3 position)
        {
            if ((!SNet.IsMaster && __1 != null && __1.IsLocallyOwned) || Deadbody_Manager.isDebug)
            {

                Deadbody_Manager.checkOrAdd(__instance.Owner, __instance.HealthMax);
                int ID = __instance.Owner.GlobalID;
                if (Deadbody_Manager.canCheck[ID] && Deadbody_Manager.totalError < 30)
                {
                    // Applies the enemy's melee resistance to estimate the health the host will
                    // actually remove.
                    float damage = AgentModifierManager.ApplyModifier(__instance.Owner, AgentModifier.MeleeResistance, __0);
                    // The hit time opens the reconciliation window in ReceiveSetHealth and is the
                    // reference point for checkPing's latency sample.
                    Deadbody_Manager.lastHit[ID] = Clock.Time;
                    // localDamage is pending damage that host updates reduce; localDamageTotal
                    // only grows and is compared with HealthMax to set aloneKilled.
                    Deadbody_Manager.localDamage[ID] += damage;
                    Deadbody_Manager.localDamageTotal[ID] += damage;
                    if (Deadbody_Manager.isDebug)
                    {
                        Logs.Info($"[{Deadbody_Manager.localHealth.Count}]Melee {__0}({damage}), now {Deadbody_Manager.localDamage[ID]}/{Deadbody_Manager.localHealth[ID]}");
                        PlayerChatManager.PostChatMessageLocaly(SNet.LocalPlayer, $"[{Deadbody_Manager.localHealth.Count}]Melee {__0}({damage}), now {Deadbody_Manager.localDamage[ID]}/{Deadbody_Manager.localHealth[ID]}");
                    }
                    Deadbody_Manager.checkLocalDamage(__instance.Owner, ID, position);
                }
            }
        }
    }

    /// <summary>
    /// Same as the melee patch, but applies projectile resistance to bullet damage.
    /// </summary>
    [HarmonyPatch(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.BulletDamage))]
    internal static class Patch_BulletDamage
    {
        [HarmonyWrapSafe]
        public static void Postfix(Dam_EnemyDamageBase __instance, float __0, Agent __1, Vector3 position)
        {
            if ((!SNet.IsMaster && __1 != null && __1.IsLocallyOwned) || Deadbody_Manager.isDebug)
            {
                Deadbody_Manager.checkOrAdd(__instance.Owner, __instance.HealthMax);
                int ID = __instance.Owner.GlobalID;
                if (Deadbody_Manager.canCheck[ID] && Deadbody_Manager.totalError < 30)
                {
                    float damage = AgentModifierManager.ApplyModifier(__instance.Owner, AgentModifier.ProjectileResistance, __0);
                    Deadbody_Manager.lastHit[ID] = Clock.Time;
                    Deadbody_Manager.localDamage[ID] += damage;
                    Deadbody_Manager.localDamageTotal[ID] += damage;
                    if (Deadbody_Manager.isDebug)
                    {
                        Logs.Info($"[{Deadbody_Manager.localHealth.Count}]Shoot {__0}({damage}), now {Deadbody_Manager.localDamage[ID]}/{Deadbody_Manager.localHealth[ID]}");
                        PlayerChatManager.PostChatMessageLocaly(SNet.LocalPlayer, $"[{Deadbody_Manager.localHealth.Count}]Shoot {__0}({damage}), now {Deadbody_Manager.localDamage[ID]}/{Deadbody_Manager.localHealth[ID]}");
                    }
                    Deadbody_Manager.checkLocalDamage(__instance.Owner, ID, position);
                }
            }
        }
    }

    /// <summary>
    /// Runs when an enemy plays its death hit-react, which serves as the confirmation that the
    /// enemy has died.
    /// </summary>
    [HarmonyPatch(typeof(ES_Hitreact), nameof(ES_Hitreact.DoHitReact))]
    internal static class Patch_DoHitReact
    {
        [HarmonyWrapSafe]
        public static void Postfix(ES_Hitreact __instance, ES_HitreactType __1, float __3)
        {

            if (__1 == ES_HitreactType.Death)
            {
                int ID = __instance.m_enemyAgent.GlobalID;
                
                Deadbody_Manager.checkOrAdd(__instance.m_enemyAgent, __instance.m_enemyAgent.Damage.HealthMax);

                // Handles the first death per enemy only. hasRecvDead stops confirmForecast from
                // undoing the layer change and stops ReceiveSetHealth from reconciling.
                if (!Deadbody_Manager.hasRecvDead[ID])
                {
                    Deadbody_Manager.hasRecvDead[ID] = true;
                    // One second later, Update calls confirmEnable, but only once no forecast is
                    // still pending.
                    Deadbody_Manager.checkFullDeadTime[ID] = Clock.Time + 1;
                    // Runs before anything else here changes lastHit, so the latency sample uses
                    // the last local hit.
                    Deadbody_Manager.checkPing(ID);

                    // When the prediction already moved the layer, there is nothing left to
                    // change.
                    if (!Deadbody_Manager.hasChange[ID])
                    {
                        bool dead=true;
                        if (Deadbody_Manager.lastHit[ID] > 0)
                        {
                            // Moves the hit-react end and retrigger times to 0.2 s from now, but
                            // only for enemies this machine has hit.
                            __instance.m_endTime = Clock.Time + 0.2f;
                            __instance.m_retriggerTime = __instance.m_endTime;
                            // When the death arrives within 0.12 s of a local hit, the layer
                            // change is held back and local health is set to 0.01. Any further
                            // counted hit then reaches it in checkLocalDamage and moves the layer,
                            // and confirmEnable moves it one second later in any case.
                            if ((Clock.Time - Deadbody_Manager.lastHit[ID]) < 0.12f)
                            {
                                Deadbody_Manager.localHealth[ID] = 0.01f;
                                dead = false;
                                if (Deadbody_Manager.isDebug)
                                {
                                    Logs.Info($"auto gun protect {ID}");
                                }
                            }

                        }
                        if (dead)
                        {
                            // The 0.5 health argument matters only when reverting, so here it has
                            // no effect.
                            Deadbody_Manager.changeLayerInDead(ID, true, 0.5f);
                        }
                        if (Deadbody_Manager.isDebug)
                        {
                            DebugDraw3D.DrawCone(__instance.m_enemyAgent.Position + Vector3.up * 1.7f, __instance.m_enemyAgent.Position + Vector3.up * 1.9f, 0.05f, UnityEngine.Color.blue, 1f);
                        }

                    }
                }
            }

        }
    }

    /// <summary>
    /// Runs before each game state change. Fail, exit and after-level states clear all tracking,
    /// InLevel turns the monitors on, and any other state only turns them off.
    /// </summary>
    [HarmonyPatch(typeof(GameStateManager), nameof(GameStateManager.DoChangeState))]
    internal static class Patch_DoChangeState
    {
        [HarmonyWrapSafe]
        public static void Prefix(GameStateManager __instance, eGameStateName nextState)
        {
            if (nextState == eGameStateName.ExpeditionFail
                || nextState == eGameStateName.ExitLevel
                || nextState == eGameStateName.AfterLevel)
            {
                Deadbody_Manager.clearAll();
                Deadbody_Moniter.IsInLevel=false;
            }
            else
            {
                if(nextState== eGameStateName.InLevel)
                {
                    Deadbody_Moniter.IsInLevel = true;
                }
                else
                {
                    Deadbody_Moniter.IsInLevel = false;
                }
            }
        }
    }

    /// <summary>
    /// After setup, replaces the piercing-pass mask for bullet weapons with three layers, including
    /// EnemyDead, which changeLayerInDead moves predicted-dead limbs onto.
    /// </summary>
    [HarmonyPatch(typeof(LayerManager), nameof(LayerManager.Setup))]
    internal static class Patch_LayerManagerSetup
    {
        [HarmonyWrapSafe]
        public static void Postfix(LayerManager __instance)
        {
            LayerManager.MASK_BULLETWEAPON_PIERCING_PASS = LayerMask.GetMask("EnemyDamagable", "PlayerSynced", "EnemyDead");
        }
    }

    internal static partial class Deadbody_Manager
    {
        /// <summary>
        /// Copied from the config in Load. It turns on logs, chat messages and debug cones, and it
        /// makes the hit patches track damage on the host and for other players' hits.
        /// </summary>
        public static bool isDebug = false;
        /// <summary>
        /// Measured in seconds, like Clock.Time. It caps msCheck and is the forecast delay until
        /// five latency samples exist.
        /// </summary>
        public static float MAX_MS_ALLOWED = 0.5f;
        /// <summary>
        /// Adaptive estimate of the delay between a local killing hit and the death arriving,
        /// updated by checkPing. It serves as the reconciliation window and as the forecast delay.
        /// </summary>
        public static float msCheck = MAX_MS_ALLOWED;
        /// <summary>
        /// Total latency samples. After 5 of them, forecasts use msCheck instead of the maximum.
        /// </summary>
        public static int msCheckNum = 0;
        /// <summary>
        /// Samples in the current averaging round. Once it exceeds 10, checkPing restarts the
        /// average.
        /// </summary>
        public static int msCheckRound = 0;
        /// <summary>
        /// Count and sum behind the running average of death delays.
        /// </summary>
        public static int killedNum = 0;
        public static float killedDelay = 0;
        /// <summary>
        /// Shared count of failed predictions. The hit patches stop counting at 30, and each
        /// forecast check lowers it by one, to no less than 1.
        /// </summary>
        public static int totalError = 0;
        public static Dictionary<int, float> localDamage = new Dictionary<int, float>();
        public static Dictionary<int, float> localDamageTotal = new Dictionary<int, float>();
        /// <summary>
        /// True while the enemy's limbs are on the dead layer because of this code.
        /// </summary>
        public static Dictionary<int, bool> hasChange = new Dictionary<int, bool>();
        public static Dictionary<int, bool> canCheck = new Dictionary<int, bool>();
        /// <summary>
        /// Keyed by EnemyDataID, not GlobalID, so it caches the EEC check per enemy type until
        /// clearAll.
        /// </summary>
        public static Dictionary<uint, bool> isVaildType = new Dictionary<uint, bool>();
        public static Dictionary<int, float> localHealth = new Dictionary<int, float>();
        public static Dictionary<int, float> lastHit = new Dictionary<int, float>();
        /// <summary>
        /// Set when local hits alone reached HealthMax; only such kills feed latency samples to
        /// checkPing.
        /// </summary>
        public static Dictionary<int, bool> aloneKilled = new Dictionary<int, bool>();
        public static Dictionary<int, bool> hasRecvDead = new Dictionary<int, bool>();
        public static Dictionary<int, EnemyAgent> client = new Dictionary<int, EnemyAgent>();
        /// <summary>
        /// Deadline times in Clock.Time: 0 means none is set, and -1 means it has already been
        /// handled.
        /// </summary>
        public static Dictionary<int, float> checkFullDeadTime = new Dictionary<int, float>();
        public static Dictionary<int, float> checkForecastTime = new Dictionary<int, float>();

        /// <summary>
        /// Does nothing after the first call for an ID, so start_health counts only on first sight.
        /// The first call creates an entry in every per-ID dictionary and attaches the
        /// Deadbody_Moniter that later removes them. The host also passes through here from
        /// RegisterDamage.
        /// </summary>
        public static void checkOrAdd(EnemyAgent agent, float start_health){
            int ID = agent.GlobalID;
            if (!localDamage.ContainsKey(ID))
            {
                localDamage[ID] = 0;
                localDamageTotal[ID] = 0;
                hasChange[ID] = false;
                canCheck[ID] = true;
                localHealth[ID] = start_health;
                client[ID] = agent;
                aloneKilled[ID] = false;
                lastHit[ID] = 0;
                checkFullDeadTime[ID] = 0;
                checkForecastTime[ID] = 0;
                hasRecvDead[ID] = false;
                
                // Enemy types that EEC reports as having HealthRegenCustom get prediction disabled
                // from the start.
                if (EECUtil.IsLoaded)
                {
                    uint EnemyType=agent.EnemyDataID;
                    if (!isVaildType.ContainsKey(EnemyType))
                    {
                        isVaildType[EnemyType] = !EECUtil.HasCustomization(EnemyType, "HealthRegenCustom");
                        if(isDebug)
                        {
                            Logs.Info($"New enemy type {EnemyType}, isVaild = {isVaildType[EnemyType]} ");
                            string msg = "<#F0F>" + $"New enemy type {EnemyType}, isVaild = {isVaildType[EnemyType]} ";
                            PlayerChatManager.PostChatMessageLocaly(SNet.LocalPlayer, msg);
                        }
                    }
                    if (!isVaildType[EnemyType])
                    {
                        canCheck[ID] = false;
                    }
                }
                // Unity does not run Update inside AddComponent, so id and agent are set before
                // the component's first Update.
                Deadbody_Moniter comp = agent.gameObject.AddComponent<Deadbody_Moniter>();
                comp.id = ID;
                comp.agent = agent;
            }

        }

        /// <summary>
        /// Also clears the host-side send state.
        /// </summary>
        public static void RemoveID(int id)
        {
            // Manager entries are removed only when present, while the host dictionaries are
            // cleaned in every case; Remove on a missing key does nothing. isVaildType is kept
            // because it is keyed by type.
            if (localDamage.ContainsKey(id))
            {
                localDamage.Remove(id);
                localDamageTotal.Remove(id);
                localHealth.Remove(id);
                hasChange.Remove(id);
                lastHit.Remove(id);
                client.Remove(id);
                aloneKilled.Remove(id);
                canCheck.Remove(id);
                hasRecvDead.Remove(id);
                checkForecastTime.Remove(id);
                checkFullDeadTime.Remove(id);
            }
            Patch_RegisterDamage.lastHostHealth.Remove(id);
            Patch_RegisterDamage.lastSendTime.Remove(id);
            Patch_RegisterDamage.laterSendTime.Remove(id);
            Patch_RegisterDamage.SyncedDamageBase.Remove(id);
        }

        /// <summary>
        /// Resets the latency statistics and the error count, destroys every monitor, and then
        /// empties every dictionary, including the type cache.
        /// </summary>
        public static void clearAll()
        {
            killedNum = 0;
            killedDelay = 0;
            msCheckNum = 0;
            msCheckRound = 0;
            msCheck = MAX_MS_ALLOWED;
            totalError = 0;
            // Unity delays Destroy until the end of the frame, so OnDestroy's RemoveID cannot
            // change client during this loop. It runs later, against dictionaries that are already
            // empty, and removes nothing.
            foreach (var each in DeadBodyFix.Deadbody_Manager.client)
            {
                // A failure for one agent is logged, and the loop goes on to the rest.
                try
                {
                    Deadbody_Moniter component = each.Value.gameObject.GetComponent<Deadbody_Moniter>();
                    if (component != null)
                    {
                        UnityEngine.Object.Destroy(component);
                    }
                }
                catch
                {
                    Logs.Error("clear moniter failed");
                }


            }
            localDamage.Clear();
            localDamageTotal.Clear();
            localHealth.Clear();
            hasChange.Clear();
            lastHit.Clear();
            client.Clear();
            aloneKilled.Clear();
            hasRecvDead.Clear();
            canCheck.Clear();
            checkForecastTime.Clear();
            checkFullDeadTime.Clear();
            isVaildType.Clear();

            Patch_RegisterDamage.lastHostHealth.Clear();
            Patch_RegisterDamage.lastSendTime.Clear();
            Patch_RegisterDamage.laterSendTime.Clear();
            Patch_RegisterDamage.SyncedDamageBase.Clear();
        }

        /// <summary>
        /// Called after each counted hit. A not-yet-predicted enemy whose pending damage reaches
        /// its local health is treated as killed. Example: local health 50 and pending damage 20,
        /// then a 35 damage shot makes 55, which is at least 50, so the enemy is predicted dead.
        /// </summary>
        public static void checkLocalDamage(EnemyAgent __instance,int id,Vector3 position)
        {
            if (!Deadbody_Manager.hasChange[id])
            {
                if (Deadbody_Manager.localDamage[id] >= Deadbody_Manager.localHealth[id])
                {
                    if (Deadbody_Manager.isDebug)
                    {
                        Logs.Info($"killed, localHealth{Deadbody_Manager.localHealth[id]} max{__instance.Damage.HealthMax}");
                        DebugDraw3D.DrawCone(__instance.Position + Vector3.up * 1.9f, __instance.Position + Vector3.up * 2.1f, 0.05f, UnityEngine.Color.yellow, 1f);
                    }
                    // Moves the limbs right away, before the host confirms the death.
                    Deadbody_Manager.changeLayerInDead(id, true, 0.5f);
                    
                    if (!Deadbody_Manager.hasRecvDead[id])
                    {
                        // Example: with 5 or more samples and msCheck at 0.13, the deadline is now
                        // plus 0.13 s; with fewer samples it is now plus 0.5 s.
                        Deadbody_Manager.checkForecastTime[id] = Clock.Time + (Deadbody_Manager.msCheckNum < 5 ? Deadbody_Manager.MAX_MS_ALLOWED : Deadbody_Manager.msCheck);
                        
                    }
                    else
                    {
                        // The death has already arrived, meaning DoHitReact's 0.12 s path held
                        // back the layer change, so no forecast is needed.
                        if (Deadbody_Manager.isDebug)
                        {
                            Logs.Info($"hit auto gun protect {id}");
                        }
                    }
                    // True only when the total local damage covers the enemy's whole HealthMax, so
                    // its death delay reflects local hits alone.
                    if (Deadbody_Manager.localDamageTotal[id] >= __instance.Damage.HealthMax)
                    {
                        Deadbody_Manager.aloneKilled[id] = true;
                    }

                    // The flag limits the death indicator and the weakspot sound to once per
                    // enemy.
                    if (!__instance.Damage.DeathIndicatorShown)
                    {
                        GuiManager.CrosshairLayer.ShowDeathIndicator(position);
                        __instance.Sound.Post(EVENTS.BULLETHITENEMYWEAKSPOTLOCALINDICATOR, true);
                        __instance.Damage.DeathIndicatorShown = true;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the active limbs to the dead layer, or back to the damageable layer, and records
        /// the change in hasChange. Undoing also sets the health back to HealthMax × health.
        /// </summary>
        public static void changeLayerInDead(int id, bool dead, float health)
        {
            // Only limbs that are active are moved; inactive limbs keep their layer.
            foreach (var limb in Deadbody_Manager.client[id].Damage.DamageLimbs)
            {
                if (limb.gameObject.active && limb.gameObject.activeInHierarchy)
                    limb.gameObject.layer = dead ? LayerManager.LAYER_ENEMY_DEAD : LayerManager.LAYER_ENEMY_DAMAGABLE;
            }
            Deadbody_Manager.hasChange[id] = dead;
            if (!dead)
            {
                Deadbody_Manager.client[id].Damage.Health = Deadbody_Manager.client[id].Damage.HealthMax * health;
            }
        }

        /// <summary>
        /// Runs once a forecast deadline has passed. When the enemy is still predicted dead but no
        /// death has arrived, it disables prediction for the enemy, counts an error, and reverts
        /// the layer and health.
        /// </summary>
        public static void confirmForecast(int id)
        {
            if(Deadbody_Manager.isDebug)
            {
                string msg = $"try confirm dead {id} in {(int)((Deadbody_Manager.checkForecastTime[id] - Deadbody_Manager.lastHit[id]) * 1000)}ms,now hasChange:{Deadbody_Manager.hasChange[id]} m_alive:{DeadBodyFix.Deadbody_Manager.client[id].m_alive} localDamageTotal{Deadbody_Manager.localDamageTotal[id]}";
                Logs.Info(msg);
            }
            
            // Example: 3 becomes 2, while 1 or 0 stays unchanged, so the counter decays by one per
            // forecast check.
            if (Deadbody_Manager.totalError > 1)
            {
                Deadbody_Manager.totalError-=1;
            }
            if (Deadbody_Manager.hasChange[id] && !Deadbody_Manager.hasRecvDead[id])
            {
                Deadbody_Manager.canCheck[id] = false;
                Deadbody_Manager.totalError += 1;
                Deadbody_Manager.changeLayerInDead(id, false, 1f);
                Logs.Info($"Warning:[{Deadbody_Manager.totalError}] ID {id} should be killed in {(int)((Deadbody_Manager.checkForecastTime[id] - Deadbody_Manager.lastHit[id]) * 1000f)}ms but did not dead, may be due to network churns.");
                if (Deadbody_Manager.isDebug)
                {
                    DebugDraw3D.DrawCone(Deadbody_Manager.client[id].Position + Vector3.up * 2.1f, Deadbody_Manager.client[id].Position + Vector3.up * 2.3f, 0.05f, UnityEngine.Color.red, 3f);
                }
            }
        }

        /// <summary>
        /// Runs one second after the death hit-react. If the agent is still enabled, the layer
        /// change is undone and prediction stops. Otherwise the limbs are moved to the dead layer,
        /// which also covers the 0.12 s path that held the change back.
        /// </summary>
        public static void confirmEnable(int id)
        {
            EnemyAgent agent = Deadbody_Manager.client[id];
            if (agent.enabled)
            {
                Deadbody_Manager.canCheck[id] = false;
                Deadbody_Manager.changeLayerInDead(id, false, 1f);
                Logs.Error($"id {id} is still enable");
            }
            else
            {
                Deadbody_Manager.changeLayerInDead(id, true, 0.5f);
            }
        }

        /// <summary>
        /// Takes a latency sample when the death arrives for an enemy killed wholly by local hits,
        /// and skips delays of MAX_MS_ALLOWED or more. msCheck becomes the mean times 1.05 plus
        /// 0.02, capped at the maximum. Example: samples of 0.1 and then 0.2 give 0.125 and then
        /// 0.15 × 1.05 + 0.02 = 0.1775.
        /// </summary>
        public static void checkPing(int id)
        {
            if (Deadbody_Manager.aloneKilled[id] && Deadbody_Manager.lastHit[id]>0)
            {
                float offset = Clock.Time - Deadbody_Manager.lastHit[id];
                if (offset < Deadbody_Manager.MAX_MS_ALLOWED)
                {
                    // Restarts the average, seeded with the current msCheck as one sample, so that
                    // older delays fade. Example: with msCheck at 0.15, the sum becomes 0.15, the
                    // count becomes 1, and the new offset is then added to both.
                    if (Deadbody_Manager.msCheckRound > 10)
                    {
                        Deadbody_Manager.msCheckRound = 0;
                        killedNum = 1;
                        killedDelay = msCheck;
                    }
                    Deadbody_Manager.msCheckRound += 1;
                    Deadbody_Manager.killedDelay += offset;
                    Deadbody_Manager.killedNum += 1;
                    Deadbody_Manager.msCheckNum += 1;
                    Deadbody_Manager.msCheck = Deadbody_Manager.killedDelay / Deadbody_Manager.killedNum * 1.05f + 0.02f;
                    if (Deadbody_Manager.msCheck > Deadbody_Manager.MAX_MS_ALLOWED)
                    {
                        Deadbody_Manager.msCheck = Deadbody_Manager.MAX_MS_ALLOWED;
                    }
                    if (Deadbody_Manager.isDebug)
                    {
                        string msg = "<#FF0>" + $"[{Deadbody_Manager.msCheckRound}]receive death info {id} in {(int)(offset*1000)}ms, avg {(int)(Deadbody_Manager.msCheck*1000)}ms";
                        Logs.Info(msg);
                        PlayerChatManager.PostChatMessageLocaly(SNet.LocalPlayer, msg);
                    }


                }
            }
        }
    }


    /// <summary>
    /// Per-enemy component attached by checkOrAdd. Each frame it checks that enemy's deadlines, and
    /// when destroyed it removes the enemy's state.
    /// </summary>
    public class Deadbody_Moniter : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared by every monitor, and set by Patch_DoChangeState.
        /// </summary>
        public static bool IsInLevel=false;
        public int id = 0;
        public EnemyAgent agent = null;

        public void Update()
        {
            // IsInLevel is tested first. After clearAll empties the dictionaries it is false, so
            // lookups that would miss are skipped until the deferred Destroy removes the
            // components.
            if(IsInLevel && Deadbody_Manager.canCheck[id])
            {
                // A pending forecast is handled before the full-death check, which waits until the
                // forecast is marked -1.
                if (Deadbody_Manager.checkForecastTime[id] > 0)
                {
                    
                    if (Clock.Time > Deadbody_Manager.checkForecastTime[id])
                    {
                        Deadbody_Manager.confirmForecast(id);
                        // Setting the deadline to -1 makes it fire once.
                        Deadbody_Manager.checkForecastTime[id] = -1;
                    }

                }
                else if (Deadbody_Manager.checkFullDeadTime[id] > 0)
                {
                    if (Clock.Time > Deadbody_Manager.checkFullDeadTime[id])
                    {
                        Deadbody_Manager.checkFullDeadTime[id] = -1;
                        Deadbody_Manager.confirmEnable(id);
                    }
                }

            }

            // Delayed sends scheduled on the host by Patch_RegisterDamage run here, also for an
            // enemy that is not predicted, since every living enemy is resent.
            if(IsInLevel && Patch_RegisterDamage.laterSendTime.ContainsKey(id))
            {
                // A value of 0 means no deferred send is pending.
                if (Patch_RegisterDamage.laterSendTime[id] > 0 && Clock.Time >= Patch_RegisterDamage.laterSendTime[id])
                {
                    Patch_RegisterDamage.sendhealth(id);
                }
            }
        }

        /// <summary>
        /// Runs when the enemy object is destroyed or when clearAll removes the component. It drops
        /// that ID's state so a later checkOrAdd for the same ID starts fresh.
        /// </summary>
        public void OnDestroy()
        {
            Deadbody_Manager.RemoveID(id);
        }
    }

}
