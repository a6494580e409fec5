/*
 * Static helpers that save and read one string in the platform's secure storage under a single
 * fixed key, read a file's bytes, and report whether the device has internet access; storage
 * errors are swallowed rather than thrown.
 */
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using AlviNo.Controls;
using System.IO;

namespace AlviNo.Classes
{
    public static class Utils
    {
        /// <summary>
        /// Storage key shared by StoreGuid and GetGuid; changing it makes values stored earlier
        /// unreachable.
        /// </summary>
        const string DFN_TOKEN_STRING = "fgsdgwerioer134124!";
        public static async Task<bool> StoreGuid(string sguid)
        {
            bool bret = false;

            try
            {
                await SecureStorage.SetAsync(DFN_TOKEN_STRING, sguid);
                bret = true;
            }
            catch (Exception)
            {
            }
            // True only if SetAsync completed without throwing.
            return bret;
        }

        public static async Task<string> GetGuid()
        {
            string sguid = "";

            try
            {
                sguid = await SecureStorage.GetAsync(DFN_TOKEN_STRING);
            }
            catch (Exception)
            {
            }
            // Empty string if reading threw; SecureStorage.GetAsync returns null when nothing was
            // stored under the key.
            return sguid;
        }

        public static byte[] GetBitmapFromCache(string fileName)
        {
            // File.ReadAllBytes throws when the path does not exist.
            return File.ReadAllBytes(fileName);
        }

        public static bool CheckInternetConnection()
        {
            bool bRet = false;
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                bRet = true;
            }
            return bRet;
        }
    }
}
