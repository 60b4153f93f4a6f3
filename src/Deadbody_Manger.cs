/*
 * Predicts enemy deaths locally from damage this client has dealt, before the network confirms
 * them. Every per-enemy dictionary is keyed by the GameObject instance ID and filled together by
 * checkOrAdd. checkLocalDamage moves limbs to the dead layer when predicted damage reaches the
 * tracked health, then schedules confirmDead. confirmDead restores the enemy if it is still alive
 * after the delay. checkPing times how long confirmations take and adapts that delay, which
 * clearAll and RemoveID reset alongside the shared tables in Patch_RegisterDamage.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnhollowerBaseLib;
using Enemies;
namespace DeadBodyFix
{
    static class Deadbody_Manger
    {
        public static bool isDebug = false;
        /// <summary>
        /// Upper bound in seconds for both the confirmation delay and the ping samples that
        /// checkPing accepts.
        /// </summary>
        public static float MAX_MS_ALLOWED = 0.5f;
        /// <summary>
        /// Adaptive confirmation delay in seconds, recomputed by checkPing and never above
        /// MAX_MS_ALLOWED.
        /// </summary>
        public static float msCheck = MAX_MS_ALLOWED;
        /// <summary>
        /// Count of accepted ping samples; confirmDeadDelay ignores msCheck until this reaches 5.
        /// </summary>
        public static int msCheckNum = 0;
        public static int msCheckRound = 0;
        public static int killedNum = 0;
        public static float killedDelay = 0f;
        /// <summary>
        /// Raised on each failed prediction and lowered by 2 on every confirmDead call while above
        /// 1.
        /// </summary>
        public static int totalError = 0;
        public static Dictionary<int, float> localDamage = new Dictionary<int, float>();
        public static Dictionary<int, float> localDamageTotal = new Dictionary<int, float>();
        public static Dictionary<int, bool> hasChange = new Dictionary<int, bool>();
        public static Dictionary<int, bool> canCheck = new Dictionary<int, bool>();
        /// <summary>
        /// Cached per EnemyDataID rather than per instance, so RemoveID keeps it and only clearAll
        /// empties it.
        /// </summary>
        public static Dictionary<uint, bool> isVaildType = new Dictionary<uint, bool>();
        public static Dictionary<int, float> localHealth = new Dictionary<int, float>();
        public static Dictionary<int, float> lastHit = new Dictionary<int, float>();
        public static Dictionary<int, bool> aloneKilled = new Dictionary<int, bool>();
        public static Dictionary<int, EnemyAgent> client = new Dictionary<int, EnemyAgent>();
        public static void checkOrAdd(EnemyAgent agent, float start_health)
        {
            int id = agent.gameObject.GetInstanceID();
            // Only the first call for an ID initialises its entries, so a later start_health for
            // the same agent is ignored.
            if (!localDamage.ContainsKey(id))
            {
                localDamage[id] = 0f;
                localDamageTotal[id] = 0f;

                hasChange[id] = false;
                canCheck[id] = true;
                localHealth[id] = start_health;
                client[id] = agent;
                aloneKilled[id] = false;
                lastHit[id] = 0f;
                if (EECUtil.IsLoaded)
                {
                    uint typeid = agent.EnemyDataID;
                    if (!isVaildType.ContainsKey(typeid))
                    {
                        // Enemy types with a HealthRegenCustom customization are marked invalid,
                        // and their instances get canCheck false.
                        isVaildType[typeid] = !EECUtil.HasCustomization(typeid, "HealthRegenCustom");
                        if (isDebug)
                        {
                            Logs.Info($"New enemy type {typeid}, isVaild = {isVaildType[typeid]} ");
                            string DebugMsg = $"<#F0F>" + $"New enemy type {typeid}, isVaild = {isVaildType[typeid]} ";
                            PlayerChatManager.PostChatMessageLocaly(SNetwork.SNet.LocalPlayer, DebugMsg, null);
                        }

                    }
                    if (!isVaildType[typeid])
                    {
                        canCheck[id] = false;
                        
                    }
                        
                }
                
                   
            }
                

        }

        public static void RemoveID(int id)
        {
            // Keys in localDamage imply keys in every other per-enemy table, because checkOrAdd
            // adds them all together.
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

            }
            if (Patch_RegisterDamage.lastHostHealth.ContainsKey(id))
            {
                Patch_RegisterDamage.lastHostHealth.Remove(id);
                Patch_RegisterDamage.lastSendTime.Remove(id);
            }

        }
        public static void clearAll()
        {
            killedNum = 0;
            killedDelay = 0f;
            msCheckNum = 0;
            msCheckRound = 0;
            msCheck = MAX_MS_ALLOWED;
            totalError = 0;
            localDamage.Clear();
            localDamageTotal.Clear();
            localHealth.Clear();
            hasChange.Clear();
            lastHit.Clear();
            client.Clear();
            aloneKilled.Clear();
            canCheck.Clear();
            isVaildType.Clear();
            Patch_RegisterDamage.lastHostHealth.Clear();
            Patch_RegisterDamage.lastSendTime.Clear();
        }

        public static void checkLocalDamage(EnemyAgent __instance, int id)
        {
            // localHealth is the health at registration and localDamage is what this client has
            // dealt since.
            if (localDamage[id] >= localHealth[id])
            {
                if (!hasChange[id])
                {
                    if (isDebug)
                    {
                        Logs.Info($"killed, localHealth{localHealth[id]} max{__instance.Damage.HealthMax}");
                        DebugDraw3D.DrawCone(__instance.Position + Vector3.up * 1.9f, __instance.Position + Vector3.up * 2.1f, 0.05f, Color.yellow, 1f);
                    }

                    // localDamageTotal reaching HealthMax marks a kill by this client's damage
                    // alone, and only such kills feed checkPing timing.
                    if (localDamageTotal[id] >= __instance.Damage.HealthMax)
                    {
                        aloneKilled[id] = true;
                    }
                    foreach (var limb in __instance.Damage.DamageLimbs)
                    {
                        // Only active limbs change layer; the dead layer is the visible sign of
                        // the predicted death that confirmDead may undo.
                        if (limb.gameObject.active && limb.gameObject.activeInHierarchy)
                            limb.gameObject.layer = LayerManager.LAYER_ENEMY_DEAD;
                    }
                    hasChange[id] = true;
                    // The returned Task is not awaited, so this method returns before the delay
                    // ends.
                    confirmDeadDelay(id);
                }
            }
            else
            {
                // Shows predicted remaining health without killing: localHealth 100 and
                // localDamage 30 give 70, which is written only if the current Health is above 70.
                float newhealth = localHealth[id] - localDamage[id];
                if (newhealth > 0 && newhealth < __instance.Damage.Health)
                    __instance.Damage.Health = newhealth;
            }

        }
        static async Task confirmDeadDelay(int id)
        {
            int ms = (int)(msCheck * 1000);
            // Until five ping samples exist, the full MAX_MS_ALLOWED (500 ms) is used instead of
            // the estimate.
            if (msCheckNum < 5)
            {
                ms = (int)(MAX_MS_ALLOWED * 1000);
            }
            await Task.Delay(ms);
            confirmDead(id, ms);
        }

        public static void confirmDead(int id, int ms)
        {
            if (isDebug && hasChange.ContainsKey(id))
            {
                string DebugMsg = $"try confirm dead {id} at {ms}ms,now hasChange:{hasChange[id]} m_alive:{ client[id].m_alive } localDamageTotal{localDamageTotal[id]}";
                Logs.Info(DebugMsg);
            }
            if (totalError > 1)
                totalError -= 2;
            // The ID may have been removed during the delay, so every lookup is guarded by this
            // check.
            if (hasChange.ContainsKey(id))
            {
                // A prediction failed if the enemy is still alive while in a level; confirmDead
                // skips entries whose localDamageTotal is -1.
                if (hasChange[id] && client[id].m_alive && localDamageTotal[id] != -1 && GameStateManager.Current.m_currentStateName == eGameStateName.InLevel)
                {
                    // canCheck is cleared for this enemy after a failed prediction.
                    canCheck[id] = false;
                    totalError++;
                    Logs.Info($"Warning:[{totalError}] ID{id} should be killed but did not dead in {ms}ms, may be due to network churns.");
                    if (isDebug)
                    {
                        DebugDraw3D.DrawCone(client[id].Position + Vector3.up * 2.1f, client[id].Position + Vector3.up * 2.3f, 0.05f, Color.red, 3f);
                    }


                    foreach (var limb in client[id].Damage.DamageLimbs)
                    {
                        if (limb.gameObject.active && limb.gameObject.activeInHierarchy)
                            limb.gameObject.layer = LayerManager.LAYER_ENEMY_DAMAGABLE;
                    }



                    // Refills health to maximum and clears hasChange, so a later checkLocalDamage
                    // can mark the enemy dead again.
                    client[id].Damage.Health = client[id].Damage.HealthMax;
                    hasChange[id] = false;

                }
            }
        }
        public static void checkPing(int id)
        {
            // The indexers throw if the ID was never registered; lastHit at 0 means no hit time is
            // recorded.
            if (aloneKilled[id] && lastHit[id] > 0)
            {
                float t = (Clock.Time - lastHit[id]);
                // Clock.Time is in seconds, so samples of 0.5 s or more are dropped as outliers.
                if (t < MAX_MS_ALLOWED)
                {
                    // After 11 rounds the running average restarts, seeded with the current
                    // estimate as a single sample so it does not jump.
                    if (msCheckRound >10)
                    {
                        msCheckRound = 0;
                        killedNum = 1;
                        killedDelay = msCheck;
                    }
                    msCheckRound++;
                    killedDelay += (t);
                    killedNum += 1;
                    msCheckNum += 1;



                    // Example: the first sample of 0.1 s gives 0.1 / 1 × 1.2 + 0.01 = 0.13 s, a
                    // 20% margin plus 10 ms.
                    msCheck = killedDelay / killedNum * 1.2f + 0.01f;
                    if (msCheck > MAX_MS_ALLOWED)
                        msCheck = MAX_MS_ALLOWED;
                    if (isDebug)
                    {
                        string DebugMsg = $"<#FF0>" + $"[{msCheckRound}]receive death info {id} in {(int)(t * 1000)}ms, avg {(int)(msCheck * 1000)}ms";
                        Logs.Info(DebugMsg);
                        PlayerChatManager.PostChatMessageLocaly(SNetwork.SNet.LocalPlayer, DebugMsg, null);
                    }
                        

                }
            }

        }
    }
}
