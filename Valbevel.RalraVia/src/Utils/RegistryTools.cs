/*
 * Finds the plugin's working folders from the per-user registry value "Plugin", which holds the
 * full path of a server executable. GetWorkingDirectory is the hub: it reads that path and takes
 * the executable's folder. In autonomous mode (the file is config.exe) it stops there; otherwise
 * the first line of bsm.ini next to the executable may replace the folder. The Temp, Data and Lock
 * getters append a subfolder to the result. Every path method reads the registry again, so any of
 * them throws if the key is missing.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Valbevel.RalraVia.Utils
{
    public static class RegistryTools
    {
        /// <summary>
        /// A server file name equal to this, compared case-insensitively with the current culture,
        /// selects autonomous mode, where bsm.ini is never read.
        /// </summary>
        const string AUTO_FILENAME = "config.exe";

        const string SERVER_FILENAME = "bsm.exe";

        //Основной путь к файлам TEMP в коллективном варианте
        public static string GetTempPathFromRegistry()
        {
            // This read of the registry can throw; an empty value for "Plugin" gives an empty Temp
            // path instead of "Temp".
            var wrkDirectory = GetWorkingDirectory();

            if (string.IsNullOrEmpty(wrkDirectory))
            {
                return string.Empty;
            }

            if (string.IsNullOrEmpty(GetServerPathFromRegistry()))
            {
                return string.Empty;
            }

            return Path.Combine(wrkDirectory, "Temp");
        }

        //Основной путь к Обменным файлам
        public static string GetDataPathFromRegistry()
        {
            // If the working directory is empty, Path.Combine gives the relative path "Data"
            // rather than an empty string.
            return Path.Combine(GetWorkingDirectory(), "Data");
        }

        //Основной путь к Lock-файлам
        public static string GetLockPathFromRegistry()
        {
            return Path.Combine(GetWorkingDirectory(), "Lock");
        }

        //Текущий путь к исполняемому файлу сервера
        public static string GetServerPathFromRegistry()
        {
            // The key is opened read-only under HKEY_CURRENT_USER. A missing key is an exception,
            // but a missing or non-string "Plugin" value gives null through the as cast.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valbevel\5D Смета");

            if (null == key)
            {
                throw new Exception("Не установлено расположение плагина в реестре!");
            }

            return key.GetValue("Plugin") as string;
        }

        /// <summary>
        ///     Проверка первого запуска
        /// </summary>
        /// <returns></returns>
        public static bool CheckIfFirstRun()
        {
            // The key is opened writable because the first-run marker may be written below.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valbevel\5D Смета", true);

            if (key == null)
            {
                // Without the key nothing is written, so every call keeps returning true until the
                // key exists.
                return true;
            }

            const string firstRunValueName = "InWork";

            // Only the presence of the value name counts; its stored value is never read.
            if (key.GetValueNames().Contains(firstRunValueName))
            {
                return false;
            }
            
            // Writing the marker makes every later call return false, so true is reported once per
            // user once the key exists.
            key.SetValue(firstRunValueName, 1);
            
            return true;
        }

        //Рабочая директория
        public static string GetWorkingDirectory()
        {
            var pathServer = GetServerPathFromRegistry();
            if (string.IsNullOrEmpty(pathServer))
            {
                return string.Empty;
            }

            // For example, a path like D:\srv\bsm.exe gives D:\srv.
            var dirName = Path.GetDirectoryName(pathServer);
            
            if (IsAutonomusMode(pathServer))
            {
                return dirName;
            }

            // Only the first line of bsm.ini is used, decoded with Windows code page 1251.
            var pathToIni = Path.Combine(dirName, "bsm.ini");

            if (File.Exists(pathToIni))
            {
                var wrkDir = File.ReadLines(pathToIni, Encoding.GetEncoding(1251)).FirstOrDefault();

                // An empty file or an empty first line keeps the executable's folder as the
                // working directory.
                if (!string.IsNullOrEmpty(wrkDir))
                {
                    dirName = wrkDir;
                }
            }

            return dirName;
        }


        /// <summary>
        /// This returns false when "Plugin" is empty, but it still throws when the registry key
        /// itself is absent.
        /// </summary>
        public static bool IsAutonomusMode()
        {
            var pathServer = GetServerPathFromRegistry();
            if (string.IsNullOrEmpty(pathServer))
            {
                return false;
            }

            return IsAutonomusMode(pathServer);
        }

        private static bool IsAutonomusMode(string pathServer)
        {
            if (string.IsNullOrEmpty(pathServer)) { return false; }

            var fileName = Path.GetFileName(pathServer);
            return string.Equals(fileName, AUTO_FILENAME, StringComparison.CurrentCultureIgnoreCase);
        }

        private static bool IsValidServer(string pathServer)
        {
            if (string.IsNullOrEmpty(pathServer)) { return false; }

            var fileName = Path.GetFileName(pathServer);
            return string.Equals(fileName, SERVER_FILENAME, StringComparison.CurrentCultureIgnoreCase);
        }

    }
}
