using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Plugin.Media;
using Plugin.Media.Abstractions;
using RenleVia.V5.ViewModels;

using Xamarin.Essentials;
using Xamarin.Forms;

namespace RenleVia.V5.Services
{
    /// <summary>
    /// The phone's camera, gallery, device data and position, for the pages' web views.
    /// </summary>
    public class DeviceFeaturesHelper
    {
        /// <summary>
        /// Null when the photo is cancelled; an alert tells when there is no camera.
        /// </summary>
        public async Task<MyFileData> TakePhoto(Page page)
        {
            if (!CrossMedia.Current.IsCameraAvailable)
            {
                await page.DisplayAlert("Kamera", "Kamera kullanılamıyor.", "Tamam");
                return null;
            }
            return ToFileData(await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions()));
        }

        /// <summary>
        /// Null when the pick is cancelled; an alert tells when there is no gallery.
        /// </summary>
        public async Task<MyFileData> SelectPhoto(Page page)
        {
            if (!CrossMedia.Current.IsPickPhotoSupported)
            {
                await page.DisplayAlert("Galeri", "Galeri kullanılamıyor.", "Tamam");
                return null;
            }
            return ToFileData(await CrossMedia.Current.PickPhotoAsync());
        }

        private static MyFileData ToFileData(MediaFile file)
        {
            if (file == null)
                return null;
            using (var stream = file.GetStream())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                var bytes = memory.ToArray();
                return new MyFileData { FileName = Path.GetFileName(file.Path), Data = Convert.ToBase64String(bytes), Size = bytes.Length };
            }
        }

        public Task<string> GetDeviceData()
        {
            return Task.FromResult(JsonConvert.SerializeObject(new
            {
                DeviceInfo.Name,
                DeviceInfo.Model,
                DeviceInfo.Manufacturer,
                DeviceInfo.VersionString
            }));
        }

        /// <summary>
        /// "lat,lon", or null when there is no fix.
        /// </summary>
        public async Task<string> GetGpsLocation()
        {
            var location = await Geolocation.GetLocationAsync();
            if (location == null)
                return null;
            return string.Format(CultureInfo.InvariantCulture, "{0},{1}", location.Latitude, location.Longitude);
        }
    }
}
