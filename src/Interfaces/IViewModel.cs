/*
 * Contract for view models that expose an Unsubscribe method.
 */
namespace wellevia.Interfaces
{
    interface IViewModel
    {
        void Unsubscribe();
    }
}
