using Xamarin.Forms;

/// <summary>
/// A label whose text is drawn in the FontAwesome icon font (set by the platform's renderer), so
/// its characters show as icons.
/// </summary>
public class FontAwesomeIcon : Label
{
}
