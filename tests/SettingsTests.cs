/*
 * Tests the mod's settings as read through Configurator. When the file is missing the defaults are
 * written, and a saved value is read back by a new Configurator. A key missing from the file keeps
 * its default. A save from a second Configurator reaches a running session.
 */
using RnSLootSlots.Config;

namespace RnSLootSlots.Tests;

public class SettingsTests
{
    [Fact]
    public void AnAbsentFileIsWrittenWithTheDefaultsAndASavedValueIsReadBack()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var config = new Configurator(directory).GetConfiguration<Config.Config>(0);
        // The folder starts empty, so the file read here is the one written with the defaults.
        Assert.Contains("\"ProbeLogLimit\": 150", File.ReadAllText(Path.Combine(directory, "Config.json")));
        config.ProbeLogLimit = 7;
        config.Save();
        Assert.Equal(7, new Configurator(directory).GetConfiguration<Config.Config>(0).ProbeLogLimit);
    }

    [Fact]
    public void AKeyMissingFromTheFileKeepsItsDefault()
    {
        var config = new Configurator(Session.NewConfigDirectory("""{"ProbeLogLimit": 7}""")).GetConfiguration<Config.Config>(0);
        Assert.Equal(7, config.ProbeLogLimit);
        Assert.True(config.Enabled);
    }

    [Fact]
    public void AChangeSavedByTheConfigScreenReachesTheRunningMod()
    {
        var session = new Session();
        var screen = new Configurator(session.ConfigDirectory).GetConfiguration<Config.Config>(0);
        screen.ProbeMode = true;
        screen.Save();
        // The change reaches the running mod only after a file change event, which comes on
        // another thread. So the loop keeps picking for up to 10 seconds until a probe line
        // appears.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!session.Text.Contains("scr_itemsys_pickup #") && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(20);
            session.Apply("pick:1:0");
        }
        Assert.Contains("scr_itemsys_pickup #", session.Text);
    }
}
