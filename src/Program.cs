/*
 * Updates files in the program's directory from a web location. Main clears leftovers from earlier
 * runs and reads settings from UpdateOnLine.config. It then downloads the version list named by
 * UpdateFile. For each listed file whose local FileVersion differs from the listed one, or which
 * is missing, LoadFile downloads a ".update" copy, moves the current file to ".old", moves the new
 * file into place, and moves the old one back if that fails. All methods share the static settings
 * and CurDir, so CurDir must be set before LoadIniFile runs.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Diagnostics;

namespace UpdateOnLine
{
      class Program
      {
            /// <summary>
            /// Zero means no proxy is used; ConvertInt32 also yields zero for a missing or
            /// non-numeric setting.
            /// </summary>
            public static int ProxyPort = 0;
            /// <summary>
            /// Every path in this class is built by appending a relative name to this value, so it
            /// keeps a trailing separator.
            /// </summary>
            public static string CurDir = "";
            public static string UpdateResource = "";
            public static string UpdateFile = "";
            public static string ProxyServer = "";
            public static string ProxyUser = "";
            public static string ProxyPassword = "";
            /// <summary>
            /// Rebuilt on each download when a proxy server and port are configured.
            /// </summary>
            public static WebProxy webProxy;


            static void Main(string[] args)
            {
                  // CurDir is not set yet, so the path is built here. It removes ".old" and
                  // ".update" copies of this program's own file left when a previous run replaced
                  // it.
                  DeleteOldUpdateFile(AppDomain.CurrentDomain.BaseDirectory + "\\" + AppDomain.CurrentDomain.FriendlyName);
                  CurDir = AppDomain.CurrentDomain.BaseDirectory + @"\";

                  // Reads the config from CurDir, so it must follow the assignment above.
                  LoadIniFile();

                  if (UpdateResource != "" && UpdateFile != "")
                  {
                        // Removing the stale list makes the existence check after the download
                        // reflect only this run's download.
                        if (File.Exists(CurDir + UpdateFile))
                              File.Delete(CurDir + UpdateFile);

                        DownloadFileFromWeb(UpdateFile, CurDir + UpdateFile);
                        if (File.Exists(CurDir + UpdateFile))
                        {

                              // Each entry pairs a file path relative to CurDir (Key) with the
                              // version string it should have (Value).
                              List<UpDateList> ListFiles = ReadSettingList(CurDir + UpdateFile);                              

                              for (int i = 0; i < ListFiles.Count; i++)
                              {
                                    string FileLoad = ListFiles[i].Key;
                                    string Version = ListFiles[i].Value;
                                    // Entries such as "..\other.dll" resolve outside CurDir and
                                    // are skipped, so the list cannot overwrite files elsewhere.
                                    if (!IsInsideCurDir(FileLoad))
                                    {
                                          WriteLogFileErr("ERROR: Недопустимое имя файла в списке версий: " + FileLoad);
                                          continue;
                                    }
                                    // True means the file is missing or its version differs, so it
                                    // needs replacing.
                                    if (GetVersionFile(CurDir + FileLoad, Version))
                                          LoadFile(FileLoad);
                              }
                        }
                        else
                              WriteLogFileErr("ERROR: Не загружается файл определения версий");
                  }
                  else
                  {
                        WriteLogFileErr("ERROR: Не определены параметры [UpdateResource,UpdateList] в файле UpdateOnLine.config");
                  }
            }

            // удаляет файлы созданные обновлением
            static private void DeleteOldUpdateFile(string FileName)
            {
                  // Plain suffixes are left by LoadFile's temporary names.
                  DeleteFile(FileName + ".old");
                  DeleteFile(FileName + ".update");

                  // The 0–19 range matches File_Delete, which renames a locked file to its name
                  // plus a digit, e.g. "x.old" becomes "x.old0".
                  for (int i = 0; i < 20; i++)
                  {
                        DeleteFile(FileName + ".old" + i);
                        DeleteFile(FileName + ".update" + i);
                  }
            }

            /// <summary>
            /// Resolves both CurDir and CurDir+FileName to absolute paths. It accepts the name only
            /// if the result starts with the base path plus a separator and is longer. For example
            /// "sub\a.dll" passes, while "..\a.dll" and "" fail. The added separator stops a
            /// sibling folder like "App2" matching base "App". Names that make GetFullPath throw
            /// also return false.
            /// </summary>
            static private bool IsInsideCurDir(string FileName)
            {
                  try
                  {
                        if (string.IsNullOrEmpty(FileName))
                              return false;
                        string basePath = Path.GetFullPath(CurDir);
                        if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                              basePath += Path.DirectorySeparatorChar;
                        string fullPath = Path.GetFullPath(CurDir + FileName);
                        return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && fullPath.Length > basePath.Length;
                  }
                  catch
                  {
                        return false;
                  }
            }

            /// <summary>
            /// Best-effort delete; any error is swallowed so cleanup never stops the run.
            /// </summary>
            static private void DeleteFile(string FileName)
            {
                  try
                  {
                        if (File.Exists(FileName))
                              File.Delete(FileName);
                  }
                  catch
                  {
                  }

            }

            static private bool GetVersionFile(string LoadFile, string FileVersion)
            {
                  try
                  {
                        if (!File.Exists(LoadFile))
                              return true;
                        FileVersionInfo FileVer = FileVersionInfo.GetVersionInfo(LoadFile);
                        if (FileVer.FileVersion != FileVersion)
                              return true;
                        return false;
                  }
                  catch (Exception ex)
                  {
                        WriteLogFileErr("ERROR: GetVersionFile: " + ex.Message);
                        return false;
                  }
            }

            /// <summary>
            /// Returns true when nothing remains at FileName. If deletion throws, for example
            /// because the file is locked, it moves the file aside under the first free name
            /// FileName+0 … FileName+19 instead.
            /// </summary>
            protected static bool File_Delete(string FileName)
            {
                  try
                  {
                        if (File.Exists(FileName))
                              File.Delete(FileName);
                        return !File.Exists(FileName);
                  }
                  catch
                  {
                        // Up to 20 attempts; stops as soon as the original path is gone.
                        for (int i = 0; i < 20; i++)
                        {
                              if (File_Exists(FileName))
                              {
                                    try
                                    {
                                          // Occupied suffixes are skipped because File.Move fails
                                          // when the destination exists. For example, if "a.old0"
                                          // exists, the file goes to "a.old1".
                                          if (!File_Exists(FileName + i.ToString()))
                                                File.Move(FileName, FileName + i.ToString());
                                    }
                                    catch { }
                              };
                              if (!File.Exists(FileName))
                              {
                                    break;
                              };
                        }
                        return !File.Exists(FileName);
                  }
            }


            protected static bool File_Exists(string FileName)
            {
                  return File.Exists(FileName);
            }


            /// <summary>
            /// Returns true only when the source existed, any existing destination was cleared
            /// through File_Delete (possibly by renaming it aside), and the source no longer exists
            /// after the move.
            /// </summary>
            protected static bool File_Rename(string FileNameOld, string FileNameNew)
            {
                  try
                  {
                        if (!File_Exists(FileNameOld))
                              return false;
                        if (File_Exists(FileNameNew))
                        {
                              File_Delete(FileNameNew);
                        }
                        File.Move(FileNameOld, FileNameNew);
                        if (File_Exists(FileNameOld))
                              return false;
                        return true;
                  }
                  catch
                  {
                        return false;
                  }
            }



            /// <summary>
            /// Replaces CurDir+FileNewLoad with a freshly downloaded copy, using ".update" for the
            /// download and ".old" as a backup of the current file.
            /// </summary>
            static private void LoadFile(string FileNewLoad)
            {
                  try
                  {
                        //загружаем новый файл

                        string TempNewFile = CurDir + FileNewLoad + ".update";
                        string TempOldFile = CurDir + FileNewLoad + ".old";
                        // Both temporary names must be free first; a locked leftover is renamed
                        // aside by File_Delete.
                        File_Delete(TempNewFile);
                        File_Delete(TempOldFile);


                        // If the ".update" name could not be cleared, this file is not updated in
                        // this run.
                        if (!File_Exists(TempNewFile))
                        {
                              // Success is judged by the file existing afterwards, not by the
                              // return value.
                              DownloadFileFromWeb(FileNewLoad, TempNewFile);

                              if (File_Exists(TempNewFile))
                              {
                                    // This rename can fail; the next condition proceeds only if
                                    // the backup exists or the target path is already empty.
                                    if (File_Exists(CurDir + FileNewLoad)) File_Rename(CurDir + FileNewLoad, TempOldFile);

                                    //если файл переименовали но второе переименование сорвалось то еще раз третий раз а потом может и не получиться
                                    if (File_Exists(TempOldFile) || !File_Exists(CurDir + FileNewLoad))
                                    {
                                          // If the new copy cannot take the target name, the
                                          // backup is moved back so the original file is restored.
                                          if (!File_Rename(TempNewFile, CurDir + FileNewLoad))
                                          {
                                                File_Rename(TempOldFile, CurDir + FileNewLoad);
                                          }
                                          else
                                          {
                                                // A locked backup, such as this running program's
                                                // own file, is renamed to ".old0"…;
                                                // DeleteOldUpdateFile removes those for the
                                                // executable at next start.
                                                File_Delete(TempOldFile);
                                          }
                                    }
                              }
                        }
                  }
                  catch (Exception ex)
                  {
                        WriteLogFileErr("ERROR: LoadFile: " + ex.Message);
                  }
            }


           
            /// <summary>
            /// The request address is UpdateResource with FileIn appended directly, so
            /// UpdateResource must end with a slash. Returns false when either value is empty or
            /// the download throws; callers check the output file instead.
            /// </summary>
            static private bool DownloadFileFromWeb(string FileIn, string FileOut)
            {
                  try
                  {
                        if (UpdateResource != "" && FileIn != "")
                        {
                              using (WebClient wc = new WebClient())
                              {
                                    if (ProxyServer != "" && ProxyPort > 0)
                                    {
                                          webProxy = new WebProxy(ProxyServer, ProxyPort);
                                          // Proxy credentials are used only when both user and
                                          // password are set.
                                          webProxy.UseDefaultCredentials = false;
                                          if (ProxyUser != "" && ProxyPassword != "")
                                                webProxy.Credentials = new NetworkCredential(ProxyUser, ProxyPassword);
                                          wc.Proxy = webProxy;
                                    }

                                    // These ServicePointManager settings are process-wide and
                                    // force TLS 1.2 for this and later requests.
                                    ServicePointManager.Expect100Continue = true;
                                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                                    wc.Headers.Add("user-agent", "UpDate APP");
                                    WriteLogFile("Загрузка файла \"" + FileOut + "\" из\"" + UpdateResource + "\" .......");
                                    wc.DownloadFile(new Uri(UpdateResource + FileIn), FileOut);
                                    WriteLogFile("Успешно загруженный файл \"" + FileOut + "\" из \"" + UpdateResource + "\"");
                                    WriteLogFile("Загруженный файл сохранен в: " + CurDir);
                                    return true;
                              }
                        }
                  }
                  catch (Exception ex)
                  {
                        WriteLogFileErr("ERROR DownloadFileFromWeb: " + ex.Message);
                        return false;
                  }
                  return false;
            }

            static private void LoadIniFile()
            {
                  // Without the file all settings stay empty, and Main then logs the
                  // missing-parameters error.
                  if (File.Exists(CurDir + @"\UpdateOnLine.config"))
                  {
                        try
                        {
                              // Each ReadSetting call loads and parses the file again.
                              UpdateResource = ReadSetting(CurDir + @"\UpdateOnLine.config", "UpdateResource");
                              UpdateFile = ReadSetting(CurDir + @"\UpdateOnLine.config", "UpdateFile");
                              ProxyServer = ReadSetting(CurDir + @"\UpdateOnLine.config", "ProxyServer");
                              // An empty value makes Convert.ToInt32 throw, which ConvertInt32
                              // turns into 0.
                              ProxyPort = ConvertInt32(ReadSetting(CurDir + @"\UpdateOnLine.config", "ProxyPort"));
                              ProxyUser = ReadSetting(CurDir + @"\UpdateOnLine.config", "ProxyUser");
                              ProxyPassword = ReadSetting(CurDir + @"\UpdateOnLine.config", "ProxyPassword");
                        }
                        catch (Exception ex)
                        {
                              WriteLogFileErr("ERROR Loading UpdateOnLine.config\n" + ex.Message);
                              Environment.Exit(1);
                        }
                  }
            }

            /// <summary>
            /// Returns 0 for null or unconvertible input, e.g. "abc" → 0, "8080" → 8080.
            /// </summary>
            private static int ConvertInt32(object val)
            {
                  if (val != null)
                        try
                        {
                              return Convert.ToInt32(val);
                        }
                        catch
                        {
                              return 0;
                        }
                  else
                        return 0;
            }



            /// <summary>
            /// Console only; unlike WriteLogFileErr it writes nothing to the log file.
            /// </summary>
            static private void WriteLogFile(string logText)
            {
                  try
                  {
                        Console.WriteLine(logText);
                  }
                  catch
                  {
                  }
            }

            /// <summary>
            /// Writes to the console and appends one tab-separated line (date, time, text) to
            /// UpdateOnLine.log in CurDir.
            /// </summary>
            static private void WriteLogFileErr(string logText)
            {
                  try
                  {
                        Console.WriteLine(logText);
                        string FileName = CurDir + "\\UpdateOnLine.log";
                        using (StreamWriter sw = new StreamWriter(FileName, true))
                        {
                              sw.Write(DateTime.Now.ToString("yyyy-MM-dd") + "\t" + DateTime.Now.ToLongTimeString() + "\t" + logText + "\r\n");
                              sw.Flush();
                        }
                  }
                  catch
                  {
                  }
            }




            /// <summary>
            /// Считать значение из XML-файла конфигурации
            /// </summary>
            /// <param name="FileName">Имя файла конфигурации</param>
            /// <param name="key">Имя ключа</param>
            /// <returns>Значение</returns>
            static private string ReadSetting(string FileName, string key)
            {
                  string result = "";
                  XmlDocument doc = loadConfigDocument(FileName);
                  // A missing file yields an empty document, so this is null and the program
                  // exits.
                  XmlNode node = doc.SelectSingleNode("//appSettings");

                  if (node == null)
                  {
                        WriteLogFileErr("ERROR ReadSetting: Не найдена секция [appSettings] в файле [" + FileName + "]");
                        Environment.Exit(1);
                  }

                  try
                  {
                        // The leading "//" searches the whole document, not only appSettings. A
                        // key containing an apostrophe breaks the expression and lands in the
                        // catch, returning "".
                        XmlElement element = (XmlElement)node.SelectSingleNode(string.Format("//add[@key='{0}']", key));
                        if (element != null)
                        {
                              // A missing key leaves result as "".
                              result = element.GetAttribute("value");
                        }
                  }
                  catch (Exception ex)
                  {
                        WriteLogFileErr("ERROR ReadSetting: Ошибка для ключа [" + key + "] в файле [" + FileName + "]" + ex.Message);
                        return "";
                  }
                  return result;
            }


            /// <summary>
            /// Считать список файлов из XML-файла конфигурации
            /// </summary>
            /// <param name="FileName">Имя файла конфигурации</param>
            /// <returns>Значение List</returns>
            static private List<UpDateList> ReadSettingList(string FileName)
            {
                  List<UpDateList> ListFiles = new List<UpDateList>();
                  XmlDocument doc = loadConfigDocument(FileName);
                  XmlNode node = doc.SelectSingleNode("//appSettings");

                  if (node == null)
                  {
                        WriteLogFileErr("ERROR ReadSetting: Не найдена секция [appSettings] в файле [" + FileName + "]");
                        Environment.Exit(1);
                  }

                  try
                  {
                        // Takes every child element of appSettings. Each one must carry both "key"
                        // and "value" attributes; a single element without them throws, and the
                        // whole list comes back empty.
                        XmlNodeList ListNodes = node.SelectNodes("*");

                        if (ListNodes != null)
                        {
                              if (ListNodes.Count > 0)
                              {
                                    for (int i = 0; i < ListNodes.Count; i++)
                                    {
                                          ListFiles.Add(new UpDateList(ListNodes[i].Attributes["key"].Value, ListNodes[i].Attributes["value"].Value));
                                    }
                              }
                        }
                  }
                  catch (Exception ex)
                  {
                        WriteLogFileErr("ERROR ReadSettingList: в файле [" + FileName + "]" + ex.Message);
                        return new List<UpDateList>();
                  }

                  return ListFiles;
            }

            /// <summary>
            /// Returns an empty document when the file is missing. If parsing fails it exits the
            /// process, so the null return is never used by callers.
            /// </summary>
            static private XmlDocument loadConfigDocument(string FileName)
            {
                  XmlDocument doc = null;
                  try
                  {
                        doc = new XmlDocument();
                        // With no resolver, external DTDs and entities in the downloaded XML are
                        // not fetched.
                        doc.XmlResolver = null;
                        if (File.Exists(FileName))
                        {
                              doc.Load(FileName);
                        }
                        return doc;
                  }
                  catch (Exception ex)
                  {
                        WriteLogFileErr("ERROR: No configuration file found.\n" + ex.Message);
                        Environment.Exit(1);
                        return null;
                  }
            }

      }
}
