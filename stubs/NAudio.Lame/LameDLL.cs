// Replacement for NAudio.Lame's LameDLL: the package ships its own LAME DLLs, here the encoder is
// Debian's libmp3lame.so.0, which is loaded from the system's library path.
using System.Runtime.InteropServices;
using LameDLLWrap;

namespace NAudio.Lame;

public static class LameDLL
{
    /// <summary>Loads libmp3lame.so.0 from the system's library path; the folders the package would search are not used here.</summary>
    public static bool LoadNativeDLL(params string[] rootPaths)
    {
        return NativeLibrary.TryLoad(LibMp3Lame.LibraryName, out _);
    }
}
