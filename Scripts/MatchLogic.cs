/*
 * Match-wide kinds shared by the client: game modes, queue types, seats and the player record
 * that a match carries.
 */
using SharedSDKUtils;

namespace MatchLogic
{
    public enum GameMode
    {
        NotSet,
        GOMARAE,
    }

    public enum GameplayType
    {
        NotSet,
        Direct,
        QuickMatch,
        Ranked,
    }

    public enum PlayerID
    {
        LOCAL,
        OPPONENT,
        UNKNOWN,
    }

    /// <summary>
    /// Board positions of the avatars; LocalAvatar is player 1's seat.
    /// </summary>
    public enum BoardPos
    {
        LocalAvatar,
        OpponentAvatar,
    }

    public enum DeckFormat
    {
        standard,
    }

    public class PlayerDetails
    {
        public string playerName;
        public DeckInfo deckInfo;
    }
}
