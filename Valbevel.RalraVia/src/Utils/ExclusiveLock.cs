using System;
using System.IO;
using System.Text;
using System.Windows;


namespace Valbevel.RalraVia.Utils
{
    /// <summary>
    /// Класс блокировки КХД.
    /// </summary>
    public class ExclusiveLock
    {
        /// <summary>
        /// Read once at type load; every instance shares the same lock folder.
        /// </summary>
        private static string _lockPathName = RegistryTools.GetLockPathFromRegistry();
        private static string _fileExclusiveName = "settings.loc";
        private static string _fileStationName = "settings.stn";

        /// <summary>
        /// Written into the station file so other users can see who holds the lock.
        /// </summary>
        string _StnName = Environment.MachineName + "#" + Environment.UserName;

        private StreamWriter _sw;

        /// <summary>
        /// Блокирование файлов КХД.
        /// </summary>
        /// <returns>Результат блокирования.</returns>
        public bool Lock()
        {
            if (string.IsNullOrEmpty(_lockPathName))
            {
                throw new Exception("Не установлен путь к программе в реестре!");
            }

            string pathFileExc = GetFileExclusivePath();
            string pathFileStn = GetFileStationNamePath();

            //Проверим, нет ли уже "монопольного" файла на базе данного КХД
            if (File.Exists(pathFileExc) == true)
            {
                //Удалим. Если не удалось, сообщим, что нельзя
                try { File.Delete(pathFileExc); }
                catch { }

                //Если удалить нельзя - сообщим, что КХД недоступно
                if (File.Exists(pathFileExc) == true)
                {
                    string str = "Настройки не доступны, так как сейчас с ними работает другой пользователь!";

                    //Попробуем открыть файл станции и определить, кто с ним работает (если этот файл есть)
                    try
                    {
                        if (File.Exists(pathFileStn) == true)
                        {
                            // Only the first line is shown; on any read error the generic message
                            // is kept.
                            using (StreamReader f1 = new StreamReader(pathFileStn, Encoding.Default))
                            {
                                string s = f1.ReadLine();
                                if (!string.IsNullOrEmpty(s))
                                {
                                    str = string.Format("Настройки не доступны, так как сейчас с ними работает: {0}!", s);
                                }
                            }
                        }
                    }
                    catch { }

                    //Сообщим
                    MessageBox.Show(str, "Сообщение", MessageBoxButton.OK, MessageBoxImage.Warning);

                    return false;
                }
            }

            //Создадим файл, который указывает на монопольный КХД
            try
            {
                //Создаем "файл с монопольным доступом". Если с этим файлом кто-то работает, доступ невозможен
                _sw = new StreamWriter(pathFileExc, false, Encoding.Default);

                //Создаем "файл станции". В нем будет указано, кто блокирует КХД
                StreamWriter f1 = new StreamWriter(pathFileStn, false, Encoding.Default);
                f1.Write(_StnName);
                f1.Close();
            }
            catch (Exception exc)
            {
                MessageBox.Show(string.Format("Не удалось создать файлы блокировки: {0} и/или {1}!\nОшибка: {2}",
                                              pathFileExc, pathFileStn, exc.Message), "Сообщение", MessageBoxButton.OK,
                                MessageBoxImage.Error);
                // Cleans up any file already created, so a half-made lock never blocks other
                // users.
                UnLock();

                return false;
            }

            return true;
        }

        /// <summary>
        /// Разблокирование файлов КХД.
        /// </summary>
        public void UnLock()
        {
            // Throws like Lock when the registry path is missing, so callers must be ready for an
            // exception here too.
            if (string.IsNullOrEmpty(_lockPathName))
            {
                throw new Exception("Не установлен путь к программе в реестре!");
            }

            string pathFileExc = GetFileExclusivePath();
            string pathFileStn = GetFileStationNamePath();

            //Проверим, нет ли "монопольного" файла на базе данного КХД
            if (File.Exists(pathFileExc) == true)
            {
                //Удалим. Если не удалось, сообщим, что нельзя
                try
                {
                    // The writer has to be closed before the delete, or File.Delete fails on our
                    // own open handle.
                    if (_sw != null)
                        _sw.Close();

                    File.Delete(pathFileExc);
                    File.Delete(GetFileStationNamePath());
                }
                catch (Exception exc)
                {
                    MessageBox.Show(string.Format("Не удалось удалить файлы блокировки: {0} и/или {1}!\nОшибка: {2}",
                                                  pathFileExc, pathFileStn, exc.Message), "Сообщение", MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                }
            }
        }

        public static string GetFileExclusivePath()
        {
            return Path.Combine(_lockPathName, _fileExclusiveName);
        }

        public static string GetFileStationNamePath()
        {
            return Path.Combine(_lockPathName, _fileStationName);
        }
    }
}
