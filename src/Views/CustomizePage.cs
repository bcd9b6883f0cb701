namespace BloodborneLauncher.Views;

/// <summary>Customize: display and graphics, as tabs.</summary>
public sealed class CustomizePage : SectionsPage
{
    public CustomizePage() : base("Customize", [("display", "Display", typeof(DisplayPage)), ("graphics", "Graphics", typeof(GraphicsPage))]) { }
}
