/*
 * Every value is a compile-time constant, so code using them has the number copied in when it is
 * built. NetCodeCheck reads Event, BlockFirst and BlockLast, and the message types name what
 * travels inside the one event.
 */
namespace RepoRPG
{
    // The Photon event this mod sends on, the block of event codes it keeps,
    // the protocol's magic and version, and the message types carried
    // inside the event.
    internal static class NetCodes
    {
        /// <summary>
        /// The event the mod sends on is the first code of its own block.
        /// </summary>
        public const byte Event = 150;
        /// <summary>
        /// The block runs from 150 to 153 inclusive, four codes, and NetCodeCheck reports other
        /// assemblies' constants only inside it.
        /// </summary>
        public const byte BlockFirst = 150;
        public const byte BlockLast = 153;
        public const int Magic = 1397903431;
        public const int Protocol = 4;

        /// <summary>
        /// Message types are numbered separately from Photon event codes, so these small values
        /// don't collide with the block or with VanillaCodes.
        /// </summary>
        public const byte EnemyEffect = 1;
        public const byte TeamXp = 2;
        public const byte RunInfo = 3;
        public const byte RunInfoAsk = 4;
        public const byte Elite = 5;
        public const byte Combat = 6;
        public const byte Pick = 7;
        public const byte PickAsk = 8;
        public const byte Settings = 9;
        public const byte Buy = 10;
        public const byte BuyResult = 11;
        public const byte DebugXp = 12;
        public const byte PerkReport = 13;
        public const byte Purchase = 14;
        public const byte UpgradeUsed = 15;
        public const byte Appraised = 16;
        public const byte Aura = 17;
        public const byte ProgressAsk = 18;
        public const byte Progress = 19;
        public const byte ProgressPush = 20;
        public const byte PushRequest = 21;
        public const byte Balance = 22;
        public const byte Gift = 23;
        public const byte AttrAlloc = 24;
        public const byte AttrResult = 25;
        public const byte HealNotice = 26;
        public const byte Commit = 27;
        public const byte CommitResult = 28;
        public const byte ClassAction = 29;
        public const byte AllyBuff = 30;
        public const byte Notice = 31;
        public const byte Fx = 32;
        public const byte ClassStats = 33;
        public const byte BetState = 34;
        public const byte ActionAck = 35;
        public const byte ScanShare = 36;
        public const byte TeamHealth = 37;
        public const byte Salvage = 38;
        public const byte SalvageResult = 39;
        /// <summary>
        /// No type here uses 40; the values run from 1 to 63. Because these are plain byte
        /// constants, nothing stops two names from sharing a number, so a new type needs a value
        /// that isn't already listed.
        /// </summary>
        public const byte WatchPing = 41;
        public const byte GunState = 42;
        public const byte HookLine = 43;
        public const byte HighlightStats = 44;
        public const byte HighlightCard = 45;
        public const byte CallOut = 46;
        public const byte PartDrop = 47;
        public const byte PartTake = 48;
        public const byte PartGrant = 49;
        public const byte TeamOffer = 50;
        public const byte TeamVoteMsg = 51;
        public const byte TeamState = 52;
        public const byte CurseState = 53;
        public const byte HostSettingsAck = 54;
        public const byte HostSettingsAsk = 55;
        public const byte AccountSummary = 56;
        public const byte StarterScrap = 57;
        public const byte PerkEvent = 58;
        public const byte ContractMsg = 59;
        public const byte LateJoinMsg = 60;
        public const byte PlayersMsg = 61;
        public const byte RunShapeMsg = 62;
        /// <summary>
        /// The largest type is 63, well within a byte's limit of 255.
        /// </summary>
        public const byte RosterMsg = 63;

        // Event codes the game itself uses.
        public static readonly byte[] VanillaCodes = { 123, 124, 199 };
    }
}
