/*
 * Tests Config on the config.xml beside the test exe: the defaults added on reading, the check of
 * the center, and saving. Tests that rewrite the file put its earlier text back in finally, so
 * later tests read it unchanged.
 */
using System.Collections.Generic;
using System.IO;
using SharedLib;
using Xunit;

namespace Backend.Tests
{
    public class ConfigTests
    {
        private static readonly string configFile = Path.Combine(Standins.ExeFolder, "config.xml");

        [Fact]
        public void GetConfigAddsTheWsDefaultsOnlyWhereTheFileHasNone()
        {
            string saved = File.ReadAllText(configFile);
            try
            {
                // The file sets ws but not ws-test, so ws must keep the file's value while ws-test
                // gets the default.
                File.WriteAllText(configFile, "<config><add key=\"center\" value=\"C9\" /><add key=\"ws\" value=\"ws://own/ws/\" /></config>");
                Dictionary<string, string> config = Config.getConfig();

                Assert.Equal("C9", config["center"]);
                Assert.Equal("ws://own/ws/", config["ws"]);
                Assert.Equal("wss://ws-testing.service.example/ws/", config["ws-test"]);
            }
            finally
            {
                File.WriteAllText(configFile, saved);
            }
        }

        [Fact]
        public void CheckValidityRejectsABlankCenter()
        {
            Assert.False(Config.checkValidity(new Dictionary<string, string> { { "center", "  " } }));
            Assert.True(Config.checkValidity(new Dictionary<string, string> { { "center", "C1" } }));
            // A missing center is not reported as invalid; the lookup throws KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => Config.checkValidity(new Dictionary<string, string>()));
        }

        [Fact]
        public void SaveConfigUpdatesOnlyTheKeysAlreadyInTheFile()
        {
            string saved = File.ReadAllText(configFile);
            try
            {
                // saveConfig still returns true although added-key is not written, and
                // bucket-test, which is not passed, keeps the value the file had.
                Assert.True(Config.saveConfig(new Dictionary<string, string> { { "bucket", "other-bucket" }, { "added-key", "x" } }));
                Dictionary<string, string> config = Config.getConfig();

                Assert.Equal("other-bucket", config["bucket"]);
                Assert.Equal("club-files-test", config["bucket-test"]);
                Assert.False(config.ContainsKey("added-key"));
            }
            finally
            {
                File.WriteAllText(configFile, saved);
            }
        }
    }
}
