using Talteno;
using Xunit;

public class L10nTests
{
    [Fact]
    public void Get_UsesChosenLanguage_ThenEnglish_ThenTheKey()
    {
        // Language names match regardless of case. A missing key falls back to English, then to
        // the key itself.
        L10n.SetLanguage("Spanish");
        Assert.Equal("ANÁLISIS RÁPIDO", L10n.Get("BTN_SCAN"));

        L10n.SetLanguage("brazilianportuguese");
        Assert.Equal("PAINEL", L10n.Get("NAV_DASHBOARD"));
        Assert.Equal("Real-Time Protection", L10n.Get("PROT_REALTIME"));
        Assert.Equal("NO_SUCH_KEY", L10n.Get("NO_SUCH_KEY"));
    }

    [Fact]
    public void SetLanguage_UnknownName_KeepsPreviousLanguage()
    {
        L10n.SetLanguage("german");
        // An unknown name leaves the previous language active.
        L10n.SetLanguage("klingon");
        Assert.Equal("ÜBERSICHT", L10n.Get("NAV_DASHBOARD"));
    }
}
