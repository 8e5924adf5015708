/*
 * Wraps Application.Current.Properties as a string key–value store and holds flags shared across
 * the app; MyFileData only carries a file's content, name and size.
 */
using System.Security.Cryptography;

using Newtonsoft.Json;

using RenleVia.V5.Utils;

using Xamarin.Forms;

namespace RenleVia.V5.ViewModels
{
    public class MyFileData
    {
        public string Data { get; set;}
        public string FileName { get; set; }
        public int Size { get; set; }
    }
    public class Global
    {
        /// <summary>
        /// Returns defaultValue only when the key is absent; a key that holds a non-string value
        /// returns null because of the 'as' cast.
        /// </summary>
        public string Get(string propertyName, string defaultValue = "")
        {
            if (Application.Current.Properties.ContainsKey(propertyName))
                return Application.Current.Properties[propertyName] as string;
            else
                return defaultValue;
        }
        /// <summary>
        /// Overwrites an existing key or adds a new one, in memory only; LoginViewModel calls
        /// SavePropertiesAsync afterwards.
        /// </summary>
        public void Set(string propertyName, string value)
        {
            if (Application.Current.Properties.ContainsKey(propertyName))
                Application.Current.Properties[propertyName] = value;
            else
                Application.Current.Properties.Add(propertyName, value);
        }

        public bool firstLogin = true;

        public static string versionNumber = "5.12";
    }
}
