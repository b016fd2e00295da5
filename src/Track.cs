using System.Windows.Controls;

namespace NorleTro;

/// <summary>
/// Nagybetűs címek betűközzel. A WPF-ben nincs letter-spacing, ezért a betűk közé
/// vékony szóköz (U+2009) kerül.
/// </summary>
public static class Track
{
    public static void SetText(TextBlock block, string text) => block.Text = string.Join("\u2009", text.AsEnumerable());
}
