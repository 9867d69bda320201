using System;
using System.IO;
using LorlaTro;
using SolleNor;
using Xunit;
using Hive = LorlaTro.RegistrySystem.MitalixRegistrySystem.RegistryHive;

namespace Mitalix.Tests
{
    public class ConfigurationTests
    {
        private const string Policy = @"Software\Policies\Mitalix\PelvivioWDC";

        [Fact]
        public void MachinePolicyWinsOverUserPolicyAndUnsetItemsGiveTheDefault()
        {
            using (var registry = new TestPolicyRegistry())
            {
                registry.SetValue(Hive.CurrentUser, Policy, "LimitDeletions", 5);
                registry.SetValue(Hive.LocalMachine, Policy, "LimitDeletions", 50);
                registry.SetValue(Hive.CurrentUser, Policy, "LoggingFileName", "user.log");

                var settings = new MitalixConfigurationSettings(false, registry);
                settings.LoadSettings(null);

                Assert.True(settings.HasConfiguration());
                Assert.Equal(50, settings.GetConfigEnumValueInt(ConfgItem.LimitDeletions));
                Assert.Equal("user.log", settings.GetConfigEnumValueString(ConfgItem.LoggingFileName));
                Assert.Equal(-1, settings.GetConfigEnumValueInt(ConfgItem.WebCleardownLimit, -1));
                Assert.Null(settings.GetConfigEnumValueString(ConfgItem.Filename));
                Assert.False(settings.IsPolicySet(MitalixPolicyType.Chrome));
            }
        }

        [Fact]
        public void CookieAndHistoryCleanDownTypesBecomeProcessingOptions()
        {
            using (var registry = new TestPolicyRegistry())
            {
                registry.SetValue(Hive.LocalMachine, Policy + @"\Chrome", "CookieCleanDownType", 1);
                registry.SetValue(Hive.LocalMachine, Policy + @"\Chrome", "CookieHistoryDays", 10);
                registry.SetValue(Hive.LocalMachine, Policy + @"\Chrome", "HistoryCleanDownType", 2);
                registry.SetValue(Hive.LocalMachine, Policy + @"\Chrome", "ThirdPartyCookieNames", new[] { "_ga", "_gid" });
                registry.SetValue(Hive.LocalMachine, Policy, "BlackListList", new[] { "bad.example" });

                var settings = new MitalixConfigurationSettings(false, registry);
                settings.LoadSettings(null);
                MitalixProcessingOptions options = settings.GenerateProcessingOptions();

                Assert.True(options.chromePolicySet);
                Assert.True(options.chromeCookies);
                Assert.Equal(10, options.chromeCookiesCount);
                Assert.False(options.chromeCookieCountActiveDays);
                Assert.True(options.chromeHistory);
                Assert.Equal(-1, options.chromeHistoryCount);
                Assert.Equal(new[] { "_ga", "_gid" }, options.chromeCookieThirdPartyNames);
                Assert.Equal(new[] { "bad.example" }, options.blackListSiteList);
                Assert.Empty(options.keySiteRetentionList);
                Assert.False(options.firefoxPolicySet);
            }
        }

        [Fact]
        public void DefaultConfigurationFillsWhatPolicyLeavesUnset()
        {
            string configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebDataControlConfig.json");
            File.WriteAllText(configFile, @"{ ""GoogleChromeSettings"": { ""CookieConfiguration"": { ""CookieRetention"": true, ""CookieRetentionPolicy"": 2, ""CookieRetentionDays"": 7 } },
                                             ""AdvancedSettings"": { ""DataOptimization"": true } }");
            try
            {
                using (var registry = new TestPolicyRegistry())
                {
                    registry.SetValue(Hive.LocalMachine, Policy + @"\Chrome", "CookieHistoryDays", 3);

                    var settings = new MitalixConfigurationSettings(false, registry);
                    settings.LoadSettings(null);
                    MitalixProcessingOptions options = settings.GenerateProcessingOptions();

                    Assert.NotNull(settings.DefaultConfig);
                    Assert.True(options.compressData);
                    Assert.True(options.chromeCookies);
                    Assert.True(options.chromeCookieCountActiveDays);
                    Assert.Equal(3, options.chromeCookiesCount);
                }
            }
            finally
            {
                File.Delete(configFile);
            }
        }

        [Fact]
        public void LicenceCheckRefusesAndSaysWhy()
        {
            using (var registry = new TestPolicyRegistry())
            {
                registry.SetValue(Hive.LocalMachine, Policy, "Licences", new[] { Convert.ToBase64String(new byte[32]) });
                var settings = new MitalixConfigurationSettings(false, registry);
                settings.LoadSettings(null);

                var console = new StringWriter();
                TextWriter original = Console.Out;
                Console.SetOut(console);
                try
                {
                    MitalixLogger.StartLogging(false);
                    Assert.False(settings.CheckLicence());
                    MitalixLogger.StopLogging();
                }
                finally
                {
                    Console.SetOut(original);
                }

                Assert.Contains("Licence refused: the program holds no public key", console.ToString());
                Assert.DoesNotContain("licence string", console.ToString());
            }
        }
    }
}
