/*
 * Two plain structs that each pair a size value with a native pointer.
 */
using System;

namespace Chaos.GameLauncher
{
    struct OPTANE_FILE
    {
        public int sizefileError;
        public IntPtr path;
    }

    struct OPTANE_FILELIST
    {
        public uint size;
        public IntPtr data;
    }
}
