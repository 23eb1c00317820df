/*
 * Describes a game to record between two players, with each side's hand type and score.
 */
using ALDENO.Types;

namespace ALDENO.API.Models.Requests
{
    public class NewGameRequest
    {
        /// <summary>
        /// Gets a fresh Guid per instance unless the caller supplies one.
        /// </summary>
        public Guid TempGameId { get; set; } = Guid.NewGuid();
        public int Player1Id { get; set; }
        public HandType Player1HandType { get; set; }
        public int Player2Id { get; set; }
        public HandType Player2HandType { get; set; }
        public int Score1 { get; set; }
        public int Score2 { get; set; }
        public int? ChatId { get; set; }
    }
}
