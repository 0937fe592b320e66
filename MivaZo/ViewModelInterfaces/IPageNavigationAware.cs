namespace MivaZo.ViewModelInterfaces
{
    /// <summary>
    /// Dictates the methods that need to be implemented
    /// for a given VM.
    /// </summary>
    public interface IPageNavigationAware
    {
        void HandleOnAppearing();
        void HandleOnDisappearing();
    }
}
