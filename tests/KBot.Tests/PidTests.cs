/*
 * Checks KSeeM1's PID with the two parameter sets its window uses: one with gain 2, setpoint 60
 * and lower limit 0, and one with gain 1, setpoint 0 and limits -100 to 100, as the expected
 * outputs show. Compute returns null when called again before the sample time has passed, so tests
 * sleep 120 ms between samples.
 */
using System.Threading;
using KSeeM1;
using Xunit;

namespace KBot.Tests
{
    /// <summary>KSeeM1's PID, made as its MainWindow makes m_PidAvoid and m_PidGotoGlyph.</summary>
    public class PidTests
    {
        private static PID NewAvoid()
        {
            return new PID(2, 0, 0.2, 0, 100, 60, 100);
        }

        private static PID NewGotoGlyph()
        {
            return new PID(1, 0, 0.1, -100, 100, 0, 100);
        }

        [Fact]
        public void Compute_GivesTheOutput_NullUntilTheSampleTimeHasPassed()
        {
            PID avoid = NewAvoid();

            Assert.Equal(80, avoid.Compute(20).Value, 6);       // 2 x (60 - 20), no derivative on the first input
            // Called again at once, Compute returns null because the sample time has not passed.
            Assert.Null(avoid.Compute(20));
            Thread.Sleep(120);
            Assert.Equal(80, avoid.Compute(20).Value, 6);       // the input did not change
        }

        [Fact]
        public void Compute_ClampsToTheOutputLimits()
        {
            // -80 is clamped up to the lower limit 0.
            Assert.Equal(0, NewAvoid().Compute(100).Value, 6);         // 2 x (60 - 100)
            Assert.Equal(-100, NewGotoGlyph().Compute(150).Value, 6);  // -150
            Assert.Equal(100, NewGotoGlyph().Compute(-150).Value, 6);
        }

        [Fact]
        public void SetControllerDirection_Reverse_TurnsTheSign()
        {
            PID gotoGlyph = NewGotoGlyph();
            // Reverse flips the output's sign, so an error of 15 gives -15.
            gotoGlyph.SetControllerDirection(PID.Direction.Reverse);

            Assert.Equal(-15, gotoGlyph.Compute(-15).Value, 6);        // direct: 15
        }

        [Fact]
        public void SetOutputLimits_IgnoresAMinimumNotBelowTheMaximum_SetTuningsIgnoresNegativeGains()
        {
            PID limits = NewGotoGlyph();
            // A minimum equal to the maximum is ignored, so the limits stay -100 to 100 and input
            // -150 still clamps to 100.
            limits.SetOutputLimits(50, 50);
            Assert.Equal(100, limits.Compute(-150).Value, 6);

            PID tunings = NewGotoGlyph();
            // Each call has one negative gain and is ignored whole, leaving gain 1 and derivative
            // 0.1.
            tunings.SetTunings(-1, 0, 0);
            tunings.SetTunings(1, -1, 0);
            tunings.SetTunings(1, 0, -1);
            // The first Compute has no derivative term, so the output is just 1 x 15.
            Assert.Equal(15, tunings.Compute(-15).Value, 6);
            Thread.Sleep(120);
            Assert.Equal(-5, tunings.Compute(-5).Value, 6);          // 5 - 0.1 / 0.1 s x (-5 + 15)
        }
    }
}
