/*
 * Exercises the launcher window: its static Toggle, a search that lists tools with their hotkeys,
 * the inline calculator and unit converter, and the error shown when a selected entry cannot
 * start. ShowWith reuses whatever LauncherForm is already open, so the tests share one instance
 * through Application.OpenForms.
 */
namespace Welmetia.Tests;

public class LauncherTests
{
    private static LauncherForm ShowWith(string text)
    {
        // Toggles only when no visible launcher exists, since toggling a visible one would hide
        // it.
        if (Application.OpenForms.OfType<LauncherForm>().FirstOrDefault() is not { Visible: true }) LauncherForm.Toggle();
        var f = Application.OpenForms.OfType<LauncherForm>().Single();
        f.Controls.OfType<FieldBox>().Single().Controls.OfType<TextBox>().Single().Text = text;
        return f;
    }

    /// <summary>
    /// RunSelected is private, so reflection stands in for pressing Enter on the list.
    /// </summary>
    private static void Enter(LauncherForm f) =>
        typeof(LauncherForm).GetMethod("RunSelected", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(f, null);

    [UiFact]
    public void ToggleShowsThenHides()
    {
        LauncherForm.Toggle();
        var f = Application.OpenForms.OfType<LauncherForm>().Single();
        Assert.True(f.Visible);
        LauncherForm.Toggle();
        Assert.False(f.Visible);
    }

    [UiFact]
    public void ToolIsFoundWithItsHotkeyAndOpenedByKey()
    {
        string? opened = null;
        LauncherForm.OpenTool = key => opened = key;
        var f = ShowWith("pdf");
        Enter(f);
        Assert.Equal("pdf", opened);
        Assert.False(f.Visible);
        // If no active hotkey is bound to the colour picker, the subtitle is expected to end with
        // the generic tool label instead.
        var keys = HubForm.ActiveHotkeys().FirstOrDefault(h => h.Fn == "renk seçici").Keys;
        Assert.EndsWith(keys ?? "Welmetia aracı", LauncherForm.Search("renk seç").Single().Sub);
    }

    [UiFact]
    public void CalculatorKeepsPrecedenceAndReportsErrors()
    {
        Assert.Equal(84, LauncherForm.Calculate("12*(3+4)", out _));
        Assert.Equal(10, LauncherForm.Calculate("2,5*4", out _));
        // The Unicode minus and multiplication signs are accepted. The result, 1 − (2 × 3) = −5,
        // shows that × binds tighter than −.
        Assert.Equal(-5, LauncherForm.Calculate("1 − 2 × 3", out _));
        // Unary minus binds looser than ^, so -2^2 is -(2^2) = -4. Next, ^ is right-associative:
        // 2^(3^2) = 2^9 = 512.
        Assert.Equal(-4, LauncherForm.Calculate("-2^2", out _));
        Assert.Equal(512, LauncherForm.Calculate("2^3^2", out _));
        Assert.Equal(2, LauncherForm.Calculate("17 % 5", out _));
        Assert.Null(LauncherForm.Calculate("1/0", out var error));
        Assert.Equal("Sıfıra bölünemez.", error);
        Assert.Null(LauncherForm.Calculate("(1+2", out error));
        Assert.NotNull(error);
        // Text that is not an expression returns null and leaves error null, unlike a malformed
        // expression, which sets it.
        Assert.Null(LauncherForm.Calculate("pdf", out error));
        Assert.Null(error);
        // The search shows the result with a comma as the decimal separator, the same separator
        // that 2,5 uses as input.
        Assert.Equal("0,5", LauncherForm.Search("1/2")[0].Title);
    }

    [UiFact]
    public void UnitsConvertWithinEachFamilyOnly()
    {
        // A result is a value paired with a target unit label. The label takes the unit's display
        // case (MB), and search renders temperatures with a degree sign.
        Assert.Equal((5000d, "m"), LauncherForm.ConvertUnits("5 km m"));
        Assert.Equal(212, LauncherForm.ConvertUnits("100 c f")!.Value.Value, 6);
        Assert.Equal(22.0462, LauncherForm.ConvertUnits("10 kg lb")!.Value.Value, 4);
        Assert.Equal(250, LauncherForm.ConvertUnits("0,25 l ml")!.Value.Value, 6);
        Assert.Equal((2048d, "MB"), LauncherForm.ConvertUnits("2 gb mb"));
        // Units from different families, such as length and mass, give null.
        Assert.Null(LauncherForm.ConvertUnits("5 km kg"));
        Assert.Equal("212 °F", LauncherForm.Search("100 c f")[0].Title);
    }

    [UiFact]
    public void SettingsPageFailsToStartWithMessage()
    {
        var f = ShowWith("ekran");
        var list = f.Controls.OfType<DarkListBox>().Single();
        list.SelectedItem = list.Items.Cast<LauncherForm.Hit>().Single(h => h.Sub.EndsWith("ms-settings:display"));
        Enter(f);
        Assert.True(f.Visible);
        Assert.Contains(f.Controls.OfType<Label>(), l => l.Text.StartsWith("Açılamadı: "));
        LauncherForm.Toggle();
    }
}
