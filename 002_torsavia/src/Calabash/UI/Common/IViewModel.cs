namespace Calabash.UI.Common
{
    /// <summary>
    /// Marker of the view models that IViewModelFactory creates by key.
    /// </summary>
    public interface IViewModel
    {
    }
}
