/*
 * Confirmation kinds; RemoveShortcut is the only member.
 */
namespace wellevia.Enums
{
    public enum ConfirmationType
    {
        RemoveShortcut,
    }
}
