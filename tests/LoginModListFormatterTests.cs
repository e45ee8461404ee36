/*
 * Checks the login-screen mod-list helpers: appending adds the "Installed Mods:" header only when
 * it is missing and a mod's line only once, and removing takes out just that line, dropping the
 * header only when asked and nothing else is under it.
 */
using TSTerrainGenerator.TaleSpire;
using Xunit;

public class LoginModListFormatterTests
{
    [Fact]
    public void Append_AddsTheHeaderOnceAndTheEntryOnce_RemoveRestoresTheText()
    {
        string listed = LoginModListFormatter.AppendModEntry("(c)", "Terrain", "1.0", out bool addedHeader, out bool modified);
        Assert.True(addedHeader && modified);
        // Appending the same name with another version returns the text unchanged and reports no
        // change, so an existing entry is found by its name.
        Assert.Equal(listed, LoginModListFormatter.AppendModEntry(listed, "Terrain", "2.0", out _, out modified));
        Assert.False(modified);

        Assert.Equal("(c)", LoginModListFormatter.RemoveModEntry(listed, "Terrain", "1.0", removeEmptyHeader: true));
    }

    [Fact]
    public void AnotherModsHeader_IsReusedAndKeptOnRemove()
    {
        string other = "(c)\n\nInstalled Mods:\n<indent=5%>Other - 3</indent>";
        string listed = LoginModListFormatter.AppendModEntry(other, "Terrain", "1.0", out bool addedHeader, out _);
        Assert.False(addedHeader);
        Assert.Equal(other + "\n<indent=5%>Terrain - 1.0</indent>", listed);

        Assert.Equal(other, LoginModListFormatter.RemoveModEntry(listed, "Terrain", "1.0", removeEmptyHeader: false));
        // A CRLF break before the entry goes with it, leaving the header with no trailing newline.
        Assert.Equal("(c)\n\nInstalled Mods:", LoginModListFormatter.RemoveModEntry("(c)\n\nInstalled Mods:\r\n<indent=5%>Terrain - 1.0</indent>", "Terrain", "1.0", removeEmptyHeader: false));
    }
}
