// Stand-in for an outside grayscale pixel-shader effect: the real one needs compiled shader
// bytecode that no tool here makes. It sets no shader, so it leaves the picture as it is.
using System.Windows.Media.Effects;

namespace GrayscaleEffect
{
    public class GrayscaleEffect : ShaderEffect
    {
        public GrayscaleEffect()
        {
        }
    }
}
