namespace RepoRPG
{
// The research consumables (E): the kind codes a client sends with ResE2, and their reach,
// strength and duration on the host.
internal static partial class Research
{
    public const int EKindSmoke = 1, EKindPing = 2, EKindFlash = 3;
    // Packs actor and kind into one key: actor * EKeyMul + kind.
    public const long EKeyMul = 16;
    public const float SmokeR = 8f, SmokeSec = 6f;
    public const float PingR = 20f, PingNoise = 20f;
    public const float FlashR = 5f, FlashSec = 2.5f;
}
}
