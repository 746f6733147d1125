using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace AlnoTec
{
    // The banner above a provider's description on the setup page: the NZBGeek indexer (geek) or
    // the NewsGroupDirect news server.
    internal sealed class ProviderArt : Border
    {
        internal ProviderArt(bool geek)
        {
            Height = 96; CornerRadius = new CornerRadius(8);
            Background = Ui.Brush("#202622");
            var glyph = Ui.Icon(geek ? "browse" : "downloads", 40, Ui.Accent);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            Child = glyph;
            AutomationProperties.SetName(this, geek ? "NZBGeek" : "NewsGroupDirect");
        }
    }
}
