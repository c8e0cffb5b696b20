namespace FT
{
    /// <summary>Base class of the web admin's pages.</summary>
    public class BasePageUI : System.Web.UI.Page
    {
    }
}
