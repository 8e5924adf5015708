// Stand-in for the Plugin.Media package (no registry here serves it): the stand-in phone's
// camera and gallery, with only the members that the app calls. The camera takes the picture
// file that the setting PHONE_CAMERA_PHOTO names (unset: no camera); the gallery hands back the
// file that PHONE_GALLERY_PHOTO names (unset: the pick is cancelled).
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }
}

namespace Plugin.Media.Abstractions
{
    public class MediaImplementation
    {
        public Task<bool> Initialize()
        {
            return Task.FromResult(true);
        }

        public bool IsCameraAvailable => Setting("PHONE_CAMERA_PHOTO") != null;

        public bool IsPickPhotoSupported => true;

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            return Pick("PHONE_CAMERA_PHOTO");
        }

        public Task<MediaFile> PickPhotoAsync()
        {
            return Pick("PHONE_GALLERY_PHOTO");
        }

        private static Task<MediaFile> Pick(string setting)
        {
            var path = Setting(setting);
            return Task.FromResult(path == null ? null : new MediaFile(path));
        }

        private static string Setting(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }

    public class StoreCameraMediaOptions
    {
    }

    public class MediaFile
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Stream GetStream()
        {
            return File.OpenRead(Path);
        }
    }
}
