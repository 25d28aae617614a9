/*
 * Directions with explicit values; Right is 0, so default(Direction) is Right.
 */
namespace wellevia.Enums
{
    public enum Direction
    {
        Up = -1,
        Down = 1,
        Left = 9,
        Right = 0,
    }
}
