/*
 * Two Harmony postfixes hook game methods. After an enemy despawns, its global ID is removed from
 * Deadbody_Manager. After a bullet hit, if the manager's debug flag is set and the shot's owner is
 * locally owned, a cone is drawn between the hit point and a spot near the local player's camera.
 */
using Enemies;
using HarmonyLib;
using Gear;
using UnityEngine;
using Player;

namespace DeadBodyFix
{
    [HarmonyPatch(typeof(EnemyAgent), nameof(EnemyAgent.OnDeSpawn))]
    internal static class Patch_OnDead
    {
        [HarmonyWrapSafe]
        public static void Postfix(EnemyAgent __instance)
        {


            Deadbody_Manager.RemoveID(__instance.GlobalID);

        }
    }



    [HarmonyPatch(typeof(BulletWeapon), nameof(BulletWeapon.BulletHit))]
    internal static class Patch_GearBulletWeaponBulletHit
    {
        [HarmonyWrapSafe]
        public static void Postfix(BulletWeapon __instance, Weapon.WeaponHitData __0)
        {

            if (Deadbody_Manager.isDebug)
            {
                if (__0.owner.IsLocallyOwned)
                {
                    Vector3 targetTransform = __0.rayHit.point;

                    PlayerAgent playerAgent = PlayerManager.GetLocalPlayerAgent();

                    var fwd = playerAgent.FPSCamera.Forward;
                    // The start point sits 0.2 units ahead along the normalized view direction and
                    // 0.1 units below the camera, so it appears just in front of the view.
                    var newPos = playerAgent.FPSCamera.Position + fwd.normalized * 0.2f + Vector3.up * -0.1f;

                    DebugDraw3D.DrawCone(targetTransform, newPos, 0.01f, new Color(0.5f, 0.5f, 0, 0.2f), 0.8f, "");

                }
            }
        }
    }
}
