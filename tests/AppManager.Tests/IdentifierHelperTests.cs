/*
 * These tests run against the real per-user device_config.json under LocalApplicationData, not a
 * temporary copy. xUnit builds a new instance for each test, so the field initializer records the
 * file as it was before that test, and Dispose puts it back afterwards. Each test first sets the
 * file to a known state: absent, holding an empty DeviceUUID, or not JSON. It then checks what
 * IdentifierHelper returns and what the file holds afterwards.
 */
using System;
using System.IO;
using Xunit;

namespace AppManager.Tests
{
    /// <summary>
    /// Works on the same device_config.json the program uses, and puts back what was there.
    /// </summary>
    public class IdentifierHelperTests : IDisposable
    {
        private static readonly string ConfigFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppManager", "device_config.json");
        /// <summary>
        /// Null means no file existed before the test, so Dispose deletes whatever the test left
        /// behind instead of rewriting it.
        /// </summary>
        private readonly string saved = File.Exists(ConfigFilePath) ? File.ReadAllText(ConfigFilePath) : null;

        public void Dispose()
        {
            if (saved != null) File.WriteAllText(ConfigFilePath, saved);
            else File.Delete(ConfigFilePath);
        }

        [Fact]
        public void DeviceId_is_pc_name_and_one_uuid_kept_in_the_config_file()
        {
            // Removing the file makes GetDeviceUUID take the path where it has to create and save
            // a new UUID.
            if (File.Exists(ConfigFilePath)) File.Delete(ConfigFilePath);

            string uuid = IdentifierHelper.GetDeviceUUID();

            Assert.True(Guid.TryParse(uuid, out _));
            Assert.Contains(uuid, File.ReadAllText(ConfigFilePath));
            Assert.Equal(Environment.MachineName + "_" + uuid, IdentifierHelper.GetDeviceId());
        }

        [Fact]
        public void Config_without_a_uuid_is_rewritten_with_a_new_one()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, "{\"DeviceUUID\":\"\"}");

            string uuid = IdentifierHelper.GetDeviceUUID();

            // A second call returning the same value shows that the new UUID is read back from the
            // file rather than generated again.
            Assert.Equal(uuid, IdentifierHelper.GetDeviceUUID());
            Assert.Contains(uuid, File.ReadAllText(ConfigFilePath));
        }

        [Fact]
        public void Config_that_is_not_json_gives_a_temporary_uuid_and_stays_as_it_is()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, "not json");

            string first = IdentifierHelper.GetDeviceUUID();

            Assert.True(Guid.TryParse(first, out _));
            // Two calls giving different values show that the temporary UUID is never saved, and
            // the next assert shows the unreadable file is left as it was.
            Assert.NotEqual(first, IdentifierHelper.GetDeviceUUID());
            Assert.Equal("not json", File.ReadAllText(ConfigFilePath));
        }
    }
}
