// Stand-in for the phone's build of Xamarin.Essentials: the served netstandard build only throws,
// and a phone replaces it with its platform's build at run time. This one plays the stand-in
// phone, with only the members that the app calls: device data from this machine, the position
// in the setting PHONE_LOCATION ("lat,lon"; unset: no fix), a browser that prints the address, and
// a secure storage that plays the phone's keystore: a file a key in the folder that the setting
// PHONE_SECURE_STORAGE names (unset: phone-secure-storage in the current folder).
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class DeviceInfo
    {
        public static string Name => Environment.MachineName;

        public static string Model => "Stand-in phone";

        public static string Manufacturer => "Stand-in";

        public static string VersionString => Environment.OSVersion.Version.ToString();
    }

    public class Location
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }

    public static class Geolocation
    {
        public static Task<Location> GetLocationAsync()
        {
            var setting = Environment.GetEnvironmentVariable("PHONE_LOCATION");
            if (string.IsNullOrEmpty(setting))
                return Task.FromResult<Location>(null);
            var parts = setting.Split(',');
            return Task.FromResult(new Location
            {
                Latitude = double.Parse(parts[0], CultureInfo.InvariantCulture),
                Longitude = double.Parse(parts[1], CultureInfo.InvariantCulture)
            });
        }
    }

    public static class Browser
    {
        public static Task OpenAsync(string uri)
        {
            Console.WriteLine("browser: " + uri);
            return Task.CompletedTask;
        }
    }

    public static class SecureStorage
    {
        static string PathOf(string key) =>
            Path.Combine(Environment.GetEnvironmentVariable("PHONE_SECURE_STORAGE") is string folder && folder.Length > 0 ? folder : "phone-secure-storage", key);

        public static Task<string> GetAsync(string key) =>
            Task.FromResult(File.Exists(PathOf(key)) ? File.ReadAllText(PathOf(key)) : null);

        public static Task SetAsync(string key, string value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(key)));
            File.WriteAllText(PathOf(key), value);
            return Task.CompletedTask;
        }
    }
}
