/*
 * Lets a view expose the BackToTop it uses for its list.
 */
namespace Garmeza.Gui.Views;

public interface IKeepsPlace
{
    BackToTop TopOfList { get; }
}
