/*
 * Checks how WindowsRuntimeConfig.Load and Localizer.Load read an install directory:
 * payload-manifest.json supplies product, port and binary names, and i18n .properties files supply
 * texts. Each test builds a throwaway TestInstall root, writes only the files it needs, loads, and
 * compares the resulting properties. The language test also sets CYTEZO_LANGUAGE and clears it
 * afterwards, because environment variables are process-wide.
 */
using System;
using System.IO;
using CyteZo.Tray;
using Xunit;

namespace CyteZo.Tests
{
    // What the tray reads beside itself: the payload manifest and its texts.
    public class ConfigTests
    {
        [Fact]
        public void AMissingOrUnreadableManifestGivesTheDefaults()
        {
            using (var install = new TestInstall())
            {
                string empty = Path.Combine(install.Root, "empty");
                string unreadable = Path.Combine(install.Root, "unreadable");
                Directory.CreateDirectory(empty);
                // A directory named payload-manifest.json sits where the file is expected, so the
                // path exists but cannot be read as a file; this case must give the same defaults
                // as a missing manifest.
                Directory.CreateDirectory(Path.Combine(unreadable, "payload-manifest.json"));
                foreach (string dir in new[] { empty, unreadable })
                {
                    WindowsRuntimeConfig config = WindowsRuntimeConfig.Load(dir);
                    Assert.Equal("CyteZo", config.ProductDisplayName);
                    Assert.Equal(".cytezo", config.DefaultHomeDirName);
                    Assert.Equal("cytezo.exe", config.CyteZoExeName);
                    Assert.Equal(19820, config.DefaultDaemonPort);
                    // With no manifest the deep-link scheme stays empty rather than taking a
                    // product-based value.
                    Assert.Equal("", config.DeepLinkScheme);
                    Assert.Equal("CyteZoTrayShell", config.TrayMutexName);
                }
            }
        }

        [Fact]
        public void ManifestValuesAreNormalisedAndLegacyBinaryNamesComeFromThePayloadPaths()
        {
            using (var install = new TestInstall())
            {
                // Port 70000 is above 65535 and must fall back to 19820, the padded runtime name
                // must be trimmed, and both the launcher name with a parent segment and the
                // unknown region must come back empty.
                File.WriteAllText(Path.Combine(install.Root, "payload-manifest.json"),
                    "{\"productDisplayName\":\"Cyte Zo!\",\"defaultPort\":70000,\"cytezoBinaryName\":\" rt.exe \"," +
                    "\"dwsAgentLauncherBinaryName\":\"../x-dws.exe\",\"region\":\"mars\"}");
                WindowsRuntimeConfig config = WindowsRuntimeConfig.Load(install.Root);
                // Unlike the plain name used below, this display name leaves the mutex name at its
                // default, while the launch-at-login value takes the name as given.
                Assert.Equal("CyteZoTrayShell", config.TrayMutexName);
                Assert.Equal("Cyte Zo!", config.LaunchAtLoginRegistryValue);
                Assert.Equal(19820, config.DefaultDaemonPort);
                Assert.Equal("rt.exe", config.CyteZoExeName);
                Assert.Equal("", config.DwsAgentLauncherBinaryName);
                Assert.Equal("", config.Region);

                // No explicit binary names are given here, so they come from the file names in the
                // files entries: qcli.exe from a nested payload path and agent-dws.exe from a
                // top-level one.
                File.WriteAllText(Path.Combine(install.Root, "payload-manifest.json"),
                    "{\"productDisplayName\":\"Acme\",\"files\":[{\"path\":\"payload/qodercli/qcli.exe\"},{\"path\":\"agent-dws.exe\"}]}");
                config = WindowsRuntimeConfig.Load(install.Root);
                Assert.Equal("AcmeTrayShell", config.TrayMutexName);
                Assert.Equal("qcli.exe", config.ManagedGalrinorCliBinaryName);
                Assert.Equal("agent-dws.exe", config.DwsAgentLauncherBinaryName);
            }
        }

        [Fact]
        public void TextsFallBackToEnglishThenToTheirKey()
        {
            using (var install = new TestInstall())
            {
                string i18n = Path.Combine(install.Root, "i18n");
                Directory.CreateDirectory(i18n);
                // The en-US file mixes a comment line, spaces around '=' and a line without '=',
                // so the test covers skipping and trimming without a failed load.
                File.WriteAllText(Path.Combine(i18n, "en-US.properties"), "# comment\nfirst = First\nsecond=Second\nbroken line\n");
                File.WriteAllText(Path.Combine(i18n, "zh-CN.properties"), "first=第一\n");
                // The value zh must select the zh-CN file.
                Environment.SetEnvironmentVariable("CYTEZO_LANGUAGE", "zh");
                try
                {
                    Localizer localizer = Localizer.Load(install.Root);
                    // A key found in zh-CN uses it, a key only in en-US falls back to English, and
                    // a key found in neither returns itself, as it also does for a root with no
                    // i18n directory.
                    Assert.Equal("第一", localizer.T("first"));
                    Assert.Equal("Second", localizer.T("second"));
                    Assert.Equal("third", localizer.T("third"));
                    Assert.Equal("menu.open", Localizer.Load(Path.Combine(install.Root, "none")).T("menu.open"));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("CYTEZO_LANGUAGE", null);
                }
            }
        }
    }
}
