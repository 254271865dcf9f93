/*
 * Runs an interactive console loop that zips a folder and writes each archive under
 * Desktop\ZipFiles. The folder comes from a numbered list of appSettings keys that contain a dash,
 * from all of those keys at once, or from a typed path. HandleZip() runs one round: it builds the
 * menu and dicServerDirs, reads the choice, and sends the folder and a version through HandleMatch
 * to HandleZip(ref, ref). HandleMatch turns the version into the zip name, and HandleZip(ref, ref)
 * creates the archive. HandleKey then lets the user open the result, copy it to the CopyDir
 * setting or start another round, with the static fields carrying state between these methods.
 * Each new round is a nested call rather than a loop iteration, so Escape ends the program by
 * letting the pending calls return.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
namespace ZipConsole
{

    class Program
    {
        /// <summary>
        /// Base folders come from the ShortDirPathCN and ShortDirPathKR settings, re-read each
        /// round; a key or path containing "CN" resolves against cnbasepath, any other against
        /// krbasepath.
        /// </summary>
        static string cnbasepath;
        static string krbasepath;
        /// <summary>
        /// True while an "All" round is still zipping keys; cleared before the last key so only
        /// that final zip shows the finish menu, and cleared by any nested round so the remaining
        /// keys are skipped.
        /// </summary>
        static bool isAll;

        /// <summary>
        /// Stays true for the whole "All" round, unlike isAll, so HandleKey opens the ZipFiles root
        /// and copies every server folder.
        /// </summary>
        static bool isFromAll = false;
        static string DIRNameCN = String.Empty;
        static string DIRNameKR = String.Empty;
        /// <summary>
        /// Set when the picked key's folder is missing but its base folder exists; the zip step
        /// then archives the base folder itself.
        /// </summary>
        static bool CustomDomain = false; 

        /// <summary>
        /// Maps an upper-cased key to a server folder name chosen by the text after its first dash;
        /// keys with any other code get no entry.
        /// </summary>
        static Dictionary<string, string> dicServerDirs = new Dictionary<string, string>();

        static string copypath = String.Empty;

        /// <summary>
        /// Set by every zip: true when the archive went straight under ZipFiles\&lt;name&gt;, so a
        /// later copy goes to the CopyDir root instead of a server-named subfolder.
        /// </summary>
        static bool isCustom = false;

        [STAThread]
        static void Main(string[] args)
        {
            HandleZip();
          

        }

        static void HandleZip()
        {
            // Reset at the start of each round so a single zip after an "All" run gets the
            // single-file key prompt and is not zipped as "All" again, and a base-folder zip does
            // not carry into the next pick.
            isAll = false;
            isFromAll = false;
            CustomDomain = false;

            dicServerDirs = new Dictionary<string, string>();

            if(!string.IsNullOrEmpty(Properties.Settings.Default.HistoryFilePaths))
            {
                // Keeps only the comma-separated history entries that still exist as folders and
                // saves the trimmed list back to the user settings.
                var filist = Properties.Settings.Default.HistoryFilePaths.Split(',').Where(T=>Directory.Exists(T)).ToArray();

                Properties.Settings.Default.HistoryFilePaths = string.Join(",", filist);

                Properties.Settings.Default.Save();
            }
            var desktopPath = System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"ZipFiles");

            if (!Directory.Exists(desktopPath))
            {
                Directory.CreateDirectory(desktopPath);
            }

            WriteLine($"快捷按键： ", ConsoleColor.Green, ConsoleColor.White);
            WriteLine($"请输入要压缩的文件夹路径：(可直接拖入) -> D:\\Data", ConsoleColor.White, ConsoleColor.Black);


            // Menu entries are numbered from 1 in config order; the same list drives the "All" run
            // and the zip naming in HandleMatch.
            var allpathkeys = ConfigurationManager.AppSettings.AllKeys.Where(T => T.Contains("-")).ToList();
            int last = 0;
            dicServerDirs.Clear();
            for (int i = 0; i < allpathkeys.Count; i++)
            {
                // Prints the keys two per line. With four keys, i = 1 prints "1: k0, 2: k1" and
                // sets last = 1; i = 3 prints indexes 2 and 3. An odd last key is printed alone.
                if ((i + 1) % 2 == 0 || i == allpathkeys.Count - 1)
                {
                    WriteLine(string.Join(", ", allpathkeys.Where(T => allpathkeys.IndexOf(T) < i + 1 && (i > 1 ? allpathkeys.IndexOf(T) > last : allpathkeys.IndexOf(T) >= last)).Select(T => $"{allpathkeys.IndexOf(T) + 1 }: {T}").ToArray()), ConsoleColor.Green, ConsoleColor.White);
                    last = i;
                }
                if (!dicServerDirs.Keys.Any(T => T == allpathkeys[i].ToUpper()))
                {
                    // For example, key CN-PA maps to Patent. The dictionary key is upper-cased
                    // while zip names use the key as configured, so a key written in lower case
                    // never matches in HandleZip(ref, ref) and zips as a custom name.
                    if (allpathkeys[i].ToUpper().Split('-')[1] == "BI")
                    {
                        dicServerDirs.Add(allpathkeys[i].ToUpper(), "BiologicalMedicine");
                    }
                    else if (allpathkeys[i].ToUpper().Split('-')[1] == "BO")
                    {
                        dicServerDirs.Add(allpathkeys[i].ToUpper(), "Bo");

                    }
                    else if (allpathkeys[i].ToUpper().Split('-')[1] == "FI")
                    {
                        dicServerDirs.Add(allpathkeys[i].ToUpper(), "Financial");

                    }
                    else if (allpathkeys[i].ToUpper().Split('-')[1] == "IN")
                    {
                        dicServerDirs.Add(allpathkeys[i].ToUpper(), "InternationalProject");

                    }
                    else if (allpathkeys[i].ToUpper().Split('-')[1] == "LE")
                    {
                        dicServerDirs.Add(allpathkeys[i].ToUpper(), "LegalContract");

                    }
                    else if (allpathkeys[i].ToUpper().Split('-')[1] == "NO")
                    {
                        dicServerDirs.Add(allpathkeys[i].ToUpper(), "Normal");

                    }
                    else if (allpathkeys[i].ToUpper().Split('-')[1] == "UG")
                    {
                        dicServerDirs.Add(allpathkeys[i].ToUpper(), "Ug");
                    }
                    else if (allpathkeys[i].ToUpper().Split('-')[1] == "PA")
                    {
                        dicServerDirs.Add(allpathkeys[i].ToUpper(), "Patent");
                    }
                }
            }
            WriteLine("0: All", ConsoleColor.Green, ConsoleColor.White);

            var val = Console.ReadLine();

            cnbasepath = ConfigurationManager.AppSettings["ShortDirPathCN"];
            krbasepath = ConfigurationManager.AppSettings["ShortDirPathKR"];


            // A number is matched against each key's 1-based position, so "3" picks the third key;
            // any other answer besides 0 must be an existing folder, or the round restarts.
            if (allpathkeys.FirstOrDefault(T => (allpathkeys.IndexOf(T) + 1).ToString() == val) != null)
            {

                // The menu choice becomes a full folder path, and "CN" anywhere in the key picks
                // the CN base.
                if (allpathkeys.Skip(int.Parse(val) - 1).First().Contains("CN"))
                {
                    val = Path.Combine(cnbasepath, allpathkeys.Skip(int.Parse(val) - 1).First());
                    // For example, if the CN base D:\Share exists but D:\Share\CN-BI does not,
                    // CustomDomain makes the zip step archive D:\Share.
                    if (!Directory.Exists(val) && Directory.Exists(cnbasepath))
                    {
                        CustomDomain = true;
                    }
                }
                else
                {
                    val =Path.Combine( krbasepath, allpathkeys.Skip(int.Parse(val) - 1).First());
                    if (!Directory.Exists(val) && Directory.Exists(krbasepath))
                    {
                        CustomDomain = true;
                    }
                }
                WriteLine(val, ConsoleColor.White, ConsoleColor.Black);
            }
            else if (val == "0")
            {
                isAll = true;
                isFromAll = true;
            }
                else if (!Directory.Exists(val))
                {
                    // Returning after the fresh round keeps this round from going on with the bad
                    // input.
                    HandleZip();
                    return;
                }

            var versionName = string.Empty;
            if (isAll)
            {
                WriteLine("请输入压缩文件版本号(*.zip) ：->1.0.0.0 或 1000", ConsoleColor.DarkRed, ConsoleColor.White);
                versionName = Console.ReadLine();
                // Every key is tried in menu order with one shared version, and the bare key is
                // passed so HandleZip(ref, ref) prefixes the base folder.
                allpathkeys.ForEach(dirpath =>
                {
                    // A round started inside the loop (bad version or zip error) clears isAll, so
                    // the keys left are skipped once that round returns.
                    if (!isAll) return;
                    // Clearing isAll before the last key lets that final zip show the finish menu
                    // and wait for a key.
                    if (allpathkeys.Last() == dirpath)
                    {
                        isAll = false;
                    }
                    // The folder is looked for under the CN base first, then the KR base, but
                    // HandleZip(ref, ref) still picks the base by whether the key contains "CN".
                    if (Directory.Exists(Path.Combine(cnbasepath,dirpath)))
                    {
                        // versionName goes by ref, so a four-digit version is dotted by the first
                        // match and reaches later keys already dotted, which still passes the
                        // version check.
                        HandleMatch(allpathkeys, ref dirpath, ref versionName);
                    }else if (Directory.Exists(Path.Combine(krbasepath, dirpath)))
                    {
                        HandleMatch(allpathkeys, ref dirpath, ref versionName);
                    }
                    else
                    {
                        WriteLine(Path.Combine(cnbasepath, dirpath) + "->目录不存在！", ConsoleColor.Red, ConsoleColor.White);
                    }
                });
             
                
            }
            else
            {
                string dirPath = val.Contains("CN") ? cnbasepath : krbasepath;

                // When val is rooted, Path.Combine returns val itself, so this checks the picked
                // or typed folder unchanged.
                if (!Directory.Exists(Path.Combine(dirPath,val)))
                {
                    // With CustomDomain the missing folder is accepted, because its base folder is
                    // what gets zipped.
                    if(!CustomDomain)
                    {
                        WriteLine(Path.Combine(dirPath, val) + "->目录不存在！", ConsoleColor.Red, ConsoleColor.White);
                        HandleZip();
                        return;
                    }
                  
                }
                WriteLine("请输入压缩文件版本号(*.zip) ：->1.0.0.0 或 1000 或着 N 自定义", ConsoleColor.DarkBlue, ConsoleColor.White);
                versionName = Console.ReadLine();
                // With N, the typed text becomes the whole zip name without the version check; a
                // name not shaped <key>_<name> with a known key lands straight under ZipFiles.
                if (versionName=="N")
                {
                    WriteLine("请输入压缩文件名(*.zip) ：->1.0.0.0", ConsoleColor.White,ConsoleColor.Black);
                    var rename = Console.ReadLine();
                    try
                    {
                        HandleZip(ref val, ref rename);
                    }
                    catch (Exception ex)
                    {
                        WriteLine($"发生错误！\r\n{ex.Message}", ConsoleColor.Red);
                        HandleZip();
                    }
                  
                }
                else
                {
                    HandleMatch(allpathkeys, ref val, ref versionName);
                }
               
            }

        }

        /// <summary>
        /// Validates the version, builds the zip name and zips; a version failing the check
        /// restarts the round with no message, and a zip error is shown before a new round, which
        /// during an "All" run also stops the remaining keys.
        /// </summary>
        private static void HandleMatch(List<string> allpathkeys, ref string val, ref string versionName)
        {
            // Accepted versions are exactly four digits, or four single digits with any one
            // character between each pair, such as 1.0.0.0.
            if (Regex.IsMatch(versionName, "^\\d{4}$") || Regex.IsMatch(versionName, "^[0-9].[0-9].[0-9].[0-9]$"))
            {
                if (Regex.IsMatch(versionName, "^\\d{4}$"))
                {
                    // string.Join over the characters puts a dot between each digit: 1000 becomes
                    // 1.0.0.0.
                    versionName = string.Join<char>(".", versionName.ToArray());
                }
                try
                {
                 
                    var _dirPath = val;
                    if(allpathkeys.Any(T=>T.Contains(Path.GetFileName(_dirPath))))
                    {
                        var zipName = allpathkeys.First(T => T.Contains(Path.GetFileName(_dirPath)))+"_"+versionName;
                        HandleZip(ref val,ref zipName);
                    }
                    else
                    {
                        HandleZip(ref val, ref versionName);
                    }
                    
                }
                catch (Exception ex)
                {
                    WriteLine($"发生错误！\r\n{ex.Message}", ConsoleColor.Red);
                    HandleZip();
                }


            }
            else
            {
                HandleZip();
            }
        }

        /// <summary>
        /// Archives the contents of dirPath into &lt;zipDir&gt;\&lt;dirName&gt;.zip, then shows the
        /// finish menu unless an "All" run still has keys left. An empty or blank name is asked for
        /// again until one is given. dirPath is resolved against a base folder here, and because it
        /// is ref, the caller's variable receives the resolved path.
        /// </summary>
        static void HandleZip(ref string dirPath, ref string dirName)
        {
            if (string.IsNullOrEmpty(dirName) || string.IsNullOrWhiteSpace(dirName))
            {
                WriteLine($"请输入压缩文件名(*.zip) ：->1.0.0.0", ConsoleColor.White, ConsoleColor.Black);
                dirName = Console.ReadLine();
                HandleZip(ref dirPath, ref dirName);
                return;
            }
            bool isCN = true;
            // "CN" anywhere in the path picks the CN base and the CN- output folder; a rooted
            // dirPath is left unchanged by Path.Combine, while a bare key gets the base prefixed.
            if(dirPath.Contains("CN"))
            {
                dirPath = Path.Combine(cnbasepath,dirPath);
            }
            else
            {
                dirPath = Path.Combine(krbasepath, dirPath);
                isCN = false;
            }

            string zipDir;
            // A bare version name, or a custom name not of the form <key>_<name>, goes straight
            // under ZipFiles\<name>. isCustom then sends a later copy to the CopyDir root.
            if (Regex.IsMatch(dirName, "^[0-9].[0-9].[0-9].[0-9]$") || !dirName.Contains("_") || !dicServerDirs.ContainsKey(dirName.Split('_')[0]))
            {
                zipDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"ZipFiles\\{dirName}");
                isCustom = true;
            }
            else
            {
                var krPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"ZipFiles\\KR-{dirName.Split('_')[1]}\\{dicServerDirs[dirName.Split('_')[0]]}");
                var cnpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"ZipFiles\\CN-{dirName.Split('_')[1]}\\{dicServerDirs[dirName.Split('_')[0]]}");
                zipDir = isCN ? cnpath : krPath;
                isCustom = false;
                if (isCN)
                {
                    // Remembered so the all-keys copy can find the version folder used for CN and
                    // for KR keys.
                    DIRNameCN = zipDir;
                }
                else
                {
                    DIRNameKR = zipDir;
                }
            }

          
            if (!Directory.Exists(zipDir))
            {
                Directory.CreateDirectory(zipDir);
            }
            var fileName = Path.Combine(zipDir, $"{dirName}.zip");

            if (File.Exists(fileName))
            {
                // CreateFromDirectory throws when the target file already exists, so an older
                // archive of the same name is removed first.
                File.Delete(fileName);
            }
            WriteLine("Zip files ... " + dirPath+" -> "+fileName, ConsoleColor.Yellow, ConsoleColor.DarkGreen);
            if(CustomDomain)
            {
                // With CustomDomain the named folder does not exist, so its parent base folder is
                // archived instead.
                dirPath = Path.GetDirectoryName(dirPath);
            }
            // includeBaseDirectory false puts the folder's contents at the archive root, and entry
            // names are stored as UTF-8; a missing source throws, which both callers catch and
            // turn into a new round.
            ZipFile.CreateFromDirectory(dirPath, fileName, CompressionLevel.Optimal, false, Encoding.UTF8);

            copypath = ConfigurationManager.AppSettings["CopyDir"];

            if (!isAll)
            {
                WriteLine("已完成！", ConsoleColor.Green);
                WriteLine("Esc ：退出 。", ConsoleColor.Red, ConsoleColor.White);
                WriteLine("任意键：继续。", ConsoleColor.Green, ConsoleColor.White);
                WriteLine("Enter ：打开目录。", ConsoleColor.Blue, ConsoleColor.White);
                if (Directory.Exists(copypath))
                {
                    WriteLine("Backspace ：Copy到指定位置："+copypath, ConsoleColor.Blue, ConsoleColor.White);
                }
                
                // After a single zip, Enter selects the new file in Explorer; after an "All" run,
                // Enter opens the ZipFiles root instead.
                if (!isFromAll)
                {
                    HandleKey(fileName);
                }
                else
                {
                    HandleKey(Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop),$"ZipFiles"), false);
                }

            }

        }


        /// <summary>
        /// Waits for one key after a zip. Escape just returns so the calls unwind, Enter and a
        /// completed Backspace call HandleKey again, and any other key starts a new round. path is
        /// the zip file when isselect is true, otherwise the ZipFiles root.
        /// </summary>
        static void HandleKey(string path, bool isselect = true)
        {
            var key = Console.ReadKey();
            if (key.Key == ConsoleKey.Escape)
            {
                WriteLine("退出！", ConsoleColor.Red);
            }
            else if (key.Key == ConsoleKey.Backspace)
            {
                // When CopyDir does not exist, Backspace acts like any other key and starts a new
                // round.
                if (Directory.Exists(copypath))
                {
                    WriteLine("Coping...", ConsoleColor.Green);
                    if(!isCustom)
                    {
                        if(isFromAll)
                        {
                            // Every server key known this round is copied, zipped or not; a key
                            // whose folder is missing from the version folder is reported and
                            // skipped by returning from the lambda.
                            dicServerDirs.Keys.ToList().ForEach(dicKey =>
                            {
                                
                                // A dictionary key holds no underscore, so for CN-BI projectKey is
                                // CN-BI itself.
                                var projectKey = Path.GetFileNameWithoutExtension(dicKey).Split('_')[0];
                                var name = dicServerDirs[projectKey];
                                var copyPath = Path.Combine(copypath, name);
                                var lastZipDir = projectKey.Contains("CN") ? DIRNameCN : DIRNameKR;
                                if (!Directory.Exists(Path.GetDirectoryName(lastZipDir) +"\\"+ name))
                                {
                                    WriteLine(Path.GetDirectoryName(lastZipDir) + "\\" + name + "->目录不存在！", ConsoleColor.Red, ConsoleColor.White);
                                    return;
                                }
                                WriteLine("Coping..." + Path.GetDirectoryName(lastZipDir) + "\\" + name + "->" + copyPath, ConsoleColor.White, ConsoleColor.Green);
                             
                                CopyDirectory(Path.GetDirectoryName(lastZipDir) + "\\" + name, copyPath);
                            });
                        }
                        else
                        {
                            // The zip name's part before the first underscore is the key, so
                            // CN-BI_1.0.0.0.zip gives CN-BI and BiologicalMedicine, and the whole
                            // folder holding the zip is copied to CopyDir\BiologicalMedicine.
                            var projectKey = Path.GetFileNameWithoutExtension(path).Split('_')[0];
                            var name = dicServerDirs[projectKey];
                            var copyPath = Path.Combine(copypath, name);
                            WriteLine("Coping..." + Path.GetDirectoryName(path) + "->" + copyPath, ConsoleColor.White, ConsoleColor.Green);
                            CopyDirectory(Path.GetDirectoryName(path), copyPath);
                        }
                      
                       
                    }
                    else
                    {
                        // For a custom-named zip, the folder holding the zip is copied straight
                        // into the CopyDir root.
                        WriteLine("Coping..." + Path.GetDirectoryName(path) + "->" + copypath, ConsoleColor.White, ConsoleColor.Green);

                        CopyDirectory(Path.GetDirectoryName(path), copypath);
                    }
                    WriteLine("已完成！", ConsoleColor.Green);
                    WriteLine("Esc ：退出 。", ConsoleColor.Red, ConsoleColor.White);
                    WriteLine("任意键：继续。", ConsoleColor.Green, ConsoleColor.White);
                    WriteLine("Enter ：打开目录。", ConsoleColor.Blue, ConsoleColor.White);
                    if (Directory.Exists(copypath))
                    {
                        WriteLine("Backspace ：Copy到指定位置：" + copypath, ConsoleColor.Blue, ConsoleColor.White);
                    }
                    // The menu is shown again and the same path waits for the next key, so several
                    // copies or opens can follow one zip.
                    HandleKey(path, isselect);
                }
                else
                {
                    HandleZip();
                }
            }
            else if (key.Key == ConsoleKey.Enter)
            {
                if (isselect)
                {
                    // explorer.exe with /select opens the containing folder with the zip
                    // highlighted.
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,{path}");
                }
                else
                {
                    System.Diagnostics.Process.Start(path);
                }
                HandleKey(path, isselect);
            }
            else
            {
                HandleZip();
            }
        }


        /// <summary>
        /// Writes one line in the given colours, then sets the console to white on black rather
        /// than back to the colours set before the call.
        /// </summary>
        public static void WriteLine(string msg, ConsoleColor forecolor = ConsoleColor.White, ConsoleColor backcolor = ConsoleColor.Black)
        {
            Console.ForegroundColor = forecolor;
            Console.BackgroundColor = backcolor;
            Console.WriteLine(msg);
            Console.ForegroundColor = ConsoleColor.White;
            Console.BackgroundColor = ConsoleColor.Black;
        }



        /// <summary>
        /// Recursively copies the contents of srcPath, overwriting existing files. destPath and its
        /// subfolders are created when missing. With copyAll false, "Update" folders and
        /// Update.exe/Update.pdb are left out.
        /// </summary>
        public static void CopyDirectory(string srcPath, string destPath, bool copyAll = true)
        {
            // CreateDirectory does nothing when the folder already exists, so copying into an
            // existing target merges into it.
            Directory.CreateDirectory(destPath);
            DirectoryInfo dir = new DirectoryInfo(srcPath);
            // Only the immediate children are listed; subfolders are handled by the recursive
            // calls, which pass copyAll on so the Update exclusions apply at every depth.
            FileSystemInfo[] fileinfo = dir.GetFileSystemInfos();  
            foreach (FileSystemInfo fsinfo in fileinfo)
            {
                if (fsinfo is DirectoryInfo)     
                {
                    if(!copyAll)
                    {
                        if (fsinfo.Name != "Update")
                        {
                            if (!Directory.Exists(destPath + "\\" + fsinfo.Name))
                            {
                                Directory.CreateDirectory(destPath + "\\" + fsinfo.Name);
                            }
                            CopyDirectory(fsinfo.FullName, destPath + "\\" + fsinfo.Name, copyAll);
                        }
                    }
                    else
                    {
                        if (!Directory.Exists(destPath + "\\" + fsinfo.Name))
                        {
                            Directory.CreateDirectory(destPath + "\\" + fsinfo.Name);
                        }
                        CopyDirectory(fsinfo.FullName, destPath + "\\" + fsinfo.Name, copyAll);
                    }
                 
                }
                else
                {
                    if (!copyAll)
                    {
                        if (fsinfo.Name != "Update.exe" && fsinfo.Name != "Update.pdb")
                        { 
                            File.Copy(fsinfo.FullName, destPath + "\\" + fsinfo.Name, true);
                        }
                    }
                    else
                    {
                        // Destination paths are joined with a backslash, and overwrite true
                        // replaces files already at the destination.
                        File.Copy(fsinfo.FullName, destPath + "\\" + fsinfo.Name, true);
                    }
                
                }
            }
        }
    }
}
