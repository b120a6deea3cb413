/*
 * Plays a WAV sound embedded in this assembly; Play returns at once while the sound continues.
 */
using System.Windows.Controls;

namespace Chaos.GameLauncher
{
    public class SoundService
    {
        public static void playSound(string sound_name)
        {
            // For "click", the resource read is "Chaos.GameLauncher.resource.sounds.click.wav".
            System.Media.SoundPlayer sound_player = new System.Media.SoundPlayer(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Chaos.GameLauncher.resource.sounds." + sound_name + ".wav"));
            sound_player.Play();
        }
    }
}
