/*
 * Three outcomes of a video driver check: fine, needs updating, or banned.
 */
namespace Chaos.GameLauncher
{
    public enum VideoDriverState
    {
        OK,
        Update,
        Banned,
    }
}
