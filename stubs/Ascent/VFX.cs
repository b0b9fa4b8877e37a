// Stand-in for the game's effects manager (Ascent.VFX).
namespace Ascent.VFX;

public static class VFXSpawnManager
{
    public static float VfxTimeScale { get; set; } = 1f;
}
