namespace ScrumFactory.Composition.View
{
    /// <summary>
    /// A view that the program composes through MEF.
    /// </summary>
    public interface IView
    {
        bool IsVisible { get; }
    }
}
