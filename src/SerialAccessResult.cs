/*
 * Holds an access decision and an accompanying error message text.
 */
namespace GarlaRel
{
    public sealed class SerialAccessResult
    {
        public bool Allowed { get; set; }
        public string ErrorMessage { get; set; }
    }
}
