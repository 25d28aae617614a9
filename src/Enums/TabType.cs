/*
 * Tab identifiers numbered in declaration order, Shortcuts 0 through About 3.
 */
namespace wellevia.Enums
{
    public enum TabType
    {
        Shortcuts,
        Settings,
        Updates,
        About,
    }
}
