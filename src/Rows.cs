/*
 * Plain data holders for cards and rows. Each text property starts as an empty string rather than
 * null, so a reader gets null only if null is assigned.
 */
using System.Windows.Media;

namespace NorleTro;

/// <summary>Kiemelt kártya a Hírek oldalon.</summary>
public class FeaturedVm
{
    public string Tag { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>
    /// Stays null when no image is set, for example when Images.Load returns null for an empty,
    /// non-HTTP(S) or unparsable source.
    /// </summary>
    public ImageSource? Image { get; set; }
    /// <summary>
    /// Defaults to AlignmentX.Left, the enum's zero value, when never assigned.
    /// </summary>
    public AlignmentX AlignX { get; set; }
}

/// <summary>Hír sora a főmenüben.</summary>
public class NewsRowVm
{
    public string Title { get; set; } = "";
    public string Date { get; set; } = "";
    public string Tag { get; set; } = "";
}

/// <summary>További karakter a Fiókom oldalon.</summary>
public class CharRowVm
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Held as text, not a number, so any formatting is done before assignment.
    /// </summary>
    public string Level { get; set; } = "";
}

/// <summary>A fiókhoz kötött eszköz.</summary>
public class DeviceVm
{
    public string Serial { get; set; } = "";
    public string Seen { get; set; } = "";
    /// <summary>
    /// False unless set.
    /// </summary>
    public bool This { get; set; }
}
