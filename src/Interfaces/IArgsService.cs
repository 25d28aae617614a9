/*
 * Contract for looking up argument values by name, all values as one string, and the instance
 * name.
 */
namespace wellevia.Interfaces
{
    interface IArgsService
    {
        string GetArgValue(string argName);
        string GetArgValues();
        string InstanceName { get; }
    }
}
