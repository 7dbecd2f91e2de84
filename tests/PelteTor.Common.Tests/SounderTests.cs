/*
 * Checks that Sounder.Beep reaches the system beep calls with the right arguments. It reads back
 * the last values through the imported LastMessageBeep, LastBeepFreq and LastBeepDuration entry
 * points.
 */
using System.Runtime.InteropServices;
using Xunit;

namespace PelteTor.Common.Tests
{
    public class SounderTests
    {
        [DllImport("user32.dll")]
        private static extern uint LastMessageBeep();
        [DllImport("kernel32.dll")]
        private static extern int LastBeepFreq();
        [DllImport("kernel32.dll")]
        private static extern int LastBeepDuration();

        [Fact]
        public void Beep_PlaysTheMatchingSystemSound()
        {
            Sounder.Beep(SoundType.Warning);
            // Warning, Info and Error each give a different code: 0x30, 0x40 and 0x10.
            Assert.Equal(0x30u, LastMessageBeep());
            Sounder.Beep(SoundType.Info);
            Assert.Equal(0x40u, LastMessageBeep());
            Sounder.Beep(SoundType.Error);
            Assert.Equal(0x10u, LastMessageBeep());

            // The frequency-and-duration overload passes both values through unchanged.
            Sounder.Beep(880, 150);
            Assert.Equal(new[] { 880, 150 }, new[] { LastBeepFreq(), LastBeepDuration() });
        }
    }
}
