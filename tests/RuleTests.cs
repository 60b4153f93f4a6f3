/*
 * Checks the arithmetic of the ping average and the forecast window, and the clamping of pending
 * damage. Each test runs as a client in a level through InLevel, timing host deaths after solo
 * 100-damage kills.
 */
using Xunit;

namespace DeadBodyFix.Tests
{
    public class RuleTests : InLevel
    {
        private static void SoloKill(float delay)
        {
            var enemy = Spawn();
            Shoot(enemy, 100f);
            Clock.Time += delay;
            HostKills(enemy);
        }

        [Fact]
        public void TheForecastWindowFollowsThePingAverageFromTheFifthSample()
        {
            for (int i = 0; i < 4; i++)
                SoloKill(0.1f);
            // The 0.6 s sample is left out of the average. After the later 0.3 s sample, the sum
            // is 0.4 + 0.3 over 5 samples, times 1.05, plus 0.02 = 0.167.
            SoloKill(0.6f);
            var early = Spawn();
            Shoot(early, 100f);
            Assert.Equal(Clock.Time + Deadbody_Manager.MAX_MS_ALLOWED, Deadbody_Manager.checkForecastTime[early.GlobalID], 3);

            SoloKill(0.3f);
            Assert.Equal((0.4f + 0.3f) / 5 * 1.05f + 0.02f, Deadbody_Manager.msCheck, 3);
            var late = Spawn();
            Shoot(late, 100f);
            Assert.Equal(Clock.Time + Deadbody_Manager.msCheck, Deadbody_Manager.checkForecastTime[late.GlobalID], 3);
        }

        [Fact]
        public void ThePingAverageIsCappedAndRestartsAfterElevenSamples()
        {
            // 0.49 × 1.05 + 0.02 = 0.5345 is expected to be capped to MAX_MS_ALLOWED.
            SoloKill(0.49f);
            Assert.Equal(Deadbody_Manager.MAX_MS_ALLOWED, Deadbody_Manager.msCheck);

            for (int i = 0; i < 10; i++)
                SoloKill(0.1f);
            float afterEleven = (0.49f + 10 * 0.1f) / 11 * 1.05f + 0.02f;
            Assert.Equal(afterEleven, Deadbody_Manager.msCheck, 3);

            // After eleven samples, the next value is expected to be averaged with the previous
            // one: (previous + 0.4) / 2 × 1.05 + 0.02.
            SoloKill(0.4f);
            Assert.Equal((afterEleven + 0.4f) / 2 * 1.05f + 0.02f, Deadbody_Manager.msCheck, 3);
        }

        [Fact]
        public void PendingDamageIsClampedAtZeroWhenTheHostDropIsLarger()
        {
            var enemy = Spawn();
            Shoot(enemy, 10f);
            // The host's drop of 50 exceeds the 10 pending, and the result is expected to be
            // clamped to 0.
            enemy.Damage.ReceiveSetHealth(50f);
            Assert.Equal(0f, Deadbody_Manager.localDamage[enemy.GlobalID]);
        }
    }
}
