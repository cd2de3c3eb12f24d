/*
 * Checks first-launch setup: with no setup file under tools/vbcable the installer answers
 * InstallerNotFound, and IsInstalled follows PRIRIVEL_CABLE_WAV, whose presence makes the CABLE
 * Input device enumerate.
 */
using Pririvel.Core.Audio;

namespace Pririvel.Tests;

public class FirstLaunchTests
{
    [Fact]
    public async Task InstallAsync_WithNoInstallerInTools_AnswersInstallerNotFound()
    {
        Assert.Equal(InstallResult.InstallerNotFound, await VBCableInstaller.InstallAsync());
    }

    [Fact]
    public void IsInstalled_FollowsTheCableInputDevice()
    {
        Environment.SetEnvironmentVariable("PRIRIVEL_CABLE_WAV", Path.Combine(Path.GetTempPath(), "pririvel-cable.wav"));
        Assert.True(VBCableInstaller.IsInstalled());

        Environment.SetEnvironmentVariable("PRIRIVEL_CABLE_WAV", null);
        Assert.False(VBCableInstaller.IsInstalled());
    }
}
