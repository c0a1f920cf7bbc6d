using System;
using System.IO;
using Newtonsoft.Json;

namespace AppManager
{
    /// <summary>
    /// Helper class để tạo và quản lý Device ID duy nhất cho mỗi PC
    /// Device ID = PC Name + Random UUID để đảm bảo duy nhất
    /// </summary>
    public static class IdentifierHelper
    {
        /// <summary>
        /// Lives under the per-user local app data folder, so each Windows user on the same PC gets
        /// their own UUID.
        /// </summary>
        private static readonly string ConfigFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AppManager",
            "device_config.json"
        );

        private class DeviceConfig
        {
            public string DeviceUUID { get; set; }
            public DateTime CreatedAt { get; set; }
        }

        /// <summary>
        /// Lấy hoặc tạo Device UUID (chỉ tạo 1 lần, lưu vào file config)
        /// </summary>
        public static string GetDeviceUUID()
        {
            try
            {
                // Tạo thư mục nếu chưa tồn tại
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!Directory.Exists(directory))
                {
                    // WriteAllText throws if the folder is missing, so it is created first.
                    Directory.CreateDirectory(directory);
                }

                // Đọc UUID từ file nếu tồn tại
                if (File.Exists(ConfigFilePath))
                {
                    string json = File.ReadAllText(ConfigFilePath);
                    // Malformed JSON throws and lands in the catch, which does not rewrite the
                    // file, so every later call gets a fresh temporary UUID.
                    var config = JsonConvert.DeserializeObject<DeviceConfig>(json);

                    // A file with a missing or empty UUID falls through and is overwritten with a
                    // new one.
                    if (config != null && !string.IsNullOrEmpty(config.DeviceUUID))
                    {
                        return config.DeviceUUID;
                    }
                }

                // Tạo UUID mới và lưu vào file
                string newUUID = Guid.NewGuid().ToString();
                var newConfig = new DeviceConfig
                {
                    DeviceUUID = newUUID,
                    CreatedAt = DateTime.Now
                };

                string newJson = JsonConvert.SerializeObject(newConfig, Formatting.Indented);
                File.WriteAllText(ConfigFilePath, newJson);

                return newUUID;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WARNING] Could not save/load device UUID: {ex.Message}");
                
                // Fallback: Tạo UUID tạm thời (không lưu)
                return Guid.NewGuid().ToString();
            }
        }

        /// <summary>
        /// Lấy Device ID duy nhất cho máy tính hiện tại
        /// Format: PCName_UUID
        /// </summary>
        public static string GetDeviceId()
        {
            string pcName = GetPCName();
            string uuid = GetDeviceUUID();
            
            // Example: "PC01_" followed by a 36-character hyphenated GUID.
            return $"{pcName}_{uuid}";
        }

        /// <summary>
        /// Lấy tên máy tính
        /// </summary>
        public static string GetPCName()
        {
            try
            {
                return Environment.MachineName;
            }
            catch
            {
                return "Unknown-PC";
            }
        }
    }
}
