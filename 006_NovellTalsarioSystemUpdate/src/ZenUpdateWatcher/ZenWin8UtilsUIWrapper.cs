/*
 * Works with ZenWin8UtilsUI.dll entirely by reflection. The DLL is read into memory, its
 * TalsaRioToastMessageManager type is found by name, and methods on fresh instances are invoked by
 * name with positional arguments. ShowToast first makes sure the per-user Start menu shortcut
 * exists, creating it and passing its path to MarkForDeletionOnReboot, and then sends a toast,
 * optionally only when IsInMetroMode reports true. CreateShortcut repeats just the shortcut steps,
 * and DeleteShortcut removes the file. Errors in ShowToast and CreateShortcut are caught and
 * written to the console, so neither method throws to its caller.
 */
using System;
using System.Reflection;
using System.IO;
using System.Linq;

namespace Novell.Talsario.SystemUpdate.ZenUpdateWatcher
{
    /// <summary>
    /// Shows toasts and manages the Start menu shortcut through ZenWin8UtilsUI.dll. The DLL is
    /// loaded at run time and its TalsaRioToastMessageManager type is called by reflection.
    /// </summary>
    public class ZenWin8UtilsUIWrapper
    {        
        /// <summary>
        /// The same id is written into the shortcut and passed with each toast. Windows delivers
        /// toasts from a desktop app only when its AppUserModelID is on a Start menu shortcut, so
        /// the two uses must stay equal.
        /// </summary>
        private const string APPUSER_MODELID = "Novell.TalsaRio.ZENSystemUpdate";
        private const string SHORTCUT_NAME = "ZENSystemUpdate.lnk";
        /// <summary>
        /// This and the other _METHOD and _CLASS values are matched by exact name against members
        /// of the loaded DLL, so renaming either side breaks the reflection calls. GetMethod by
        /// name alone also fails if the method is overloaded.
        /// </summary>
        private const string CREATE_SHORTCUT_METHOD = "CreateShortCut";
        /// <summary>
        /// Environment variable that, when set, points to the folder whose lib subfolder holds the
        /// DLL.
        /// </summary>
        private const string ZEN_HOME = "Talsario_Home";
        private const string MRKFORDELONREBOOT_METHOD = "MarkForDeletionOnReboot";
        private const string TALSARIO_TOASTMSGMGR_CLASS = "TalsaRioToastMessageManager";
        private const string ISINMETROMODE_METHOD = "IsInMetroMode";
        private const string ZEN_WIN8UTILSUI = "ZenWin8UtilsUI.dll";
        private const string TALSARIO_SHTCUT_FOLDER = "Novell TalsaRio";
        private const string CRTANDSNDTOAST_METHOD = "CreateAndSendToastNotification";
        private const string FILE_SEPERATOR = @"\";
        private const string ZEN_LIB = "lib";
        private const string ZEN_BIN = "bin";

        public static void ShowToast(string title, string message, string notificatonType, bool showOnlyInMetro)
        {
            // Runs only when the OS reports major version 6 with minor version 2 or higher; any
            // other version skips everything silently, including a different major version.
            if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 2)
            {
                MethodInfo methodInfo = null;
                string args = String.Empty;
                try
                {
                    // Equal to StartMenu\TALSARIO_SHTCUT_FOLDER\SHORTCUT_NAME. The shortcut is
                    // created only when no file exists at this path.
                    string shortcutPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), @"Novell TalsaRio\ZENSystemUpdate.lnk");
                    string zenHome = Environment.GetEnvironmentVariable(ZEN_HOME);
                    string zenBinLoc = String.Empty;
                    // Without Talsario_Home, the DLL is looked for beside the executable: removing
                    // "<assembly name>.exe" from "C:\dir\Watcher.exe" leaves "C:\dir\". With it
                    // set, the lib subfolder is used.
                    if (String.IsNullOrEmpty(zenHome))
                    {
                        zenBinLoc = Assembly.GetExecutingAssembly().Location.Replace(Assembly.GetExecutingAssembly().GetName().Name + ".exe", String.Empty);
                    }
                    else
                    {
                        zenBinLoc = System.IO.Path.Combine(zenHome, ZEN_LIB);
                    }
                    FileInfo zenw8utilsFile = new FileInfo(System.IO.Path.Combine(zenBinLoc, ZEN_WIN8UTILSUI));
                    if (zenw8utilsFile.Exists)
                    {
                        // Reading the bytes and loading them, instead of loading from the path,
                        // leaves the file on disk free and gives the loaded assembly no file
                        // location.
                        Assembly a = Assembly.Load(System.IO.File.ReadAllBytes(System.IO.Path.Combine(zenBinLoc, ZEN_WIN8UTILSUI)));
                                    Type[] types = a.GetTypes();
                                    // Matches on the simple type name, case-sensitively, and takes
                                    // the first match in any namespace. The result is null when no
                                    // type has that name.
                                    Type type = types.Where(x => x.Name.Equals(TALSARIO_TOASTMSGMGR_CLASS)).FirstOrDefault();
                        // An existing shortcut is left as it is, so the create and mark steps run
                        // once per user until the file is removed.
                        if (!System.IO.File.Exists(shortcutPath) && type != null)
                        {                                
                            //Create the folder
                            DirectoryInfo shortcutFolderInfo = new DirectoryInfo(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), TALSARIO_SHTCUT_FOLDER));
                            if (!shortcutFolderInfo.Exists)
                            {
                                shortcutFolderInfo.Create();
                            }
                            methodInfo = type.GetMethod(CREATE_SHORTCUT_METHOD);
                            if (methodInfo != null)
                            {
                                object o = Activator.CreateInstance(type);
                                if (o != null)
                                {
                                    // Positional arguments for CreateShortCut: the running
                                    // executable's path, the model id, the folder's full path and
                                    // the file name. Their order and types must match the method's
                                    // parameters.
                                    Object[] parameters = new Object[] { Assembly.GetExecutingAssembly().Location, APPUSER_MODELID, shortcutFolderInfo.FullName, SHORTCUT_NAME };
                                    methodInfo.Invoke(o, parameters);
                                }

                                if (o != null)
                                {
                                    // Runs only after CreateShortCut has been invoked on the same
                                    // instance, and receives the full path of the shortcut that
                                    // call was asked to create.
                                    methodInfo = type.GetMethod(MRKFORDELONREBOOT_METHOD);
                                    object[] scParam = new object[] { System.IO.Path.Combine(shortcutFolderInfo.FullName, SHORTCUT_NAME) };
                                    methodInfo.Invoke(o, scParam);
                                }
                            }
                        }
                        // In this mode a toast goes out only when IsInMetroMode returns a boxed
                        // true; a null or false result sends nothing.
                        if (showOnlyInMetro)
                        {
                            methodInfo = type.GetMethod(ISINMETROMODE_METHOD);
                            if (methodInfo != null)
                            {
                                object o = Activator.CreateInstance(type);
                                if (o != null)
                                {
                                    object isInMetro = methodInfo.Invoke(o, null);
                                    if (isInMetro != null && ((bool)isInMetro))
                                    {
                                        methodInfo = type.GetMethod(CRTANDSNDTOAST_METHOD);
                                        // The third argument is String.Empty here and args, which
                                        // is also String.Empty, in the other branch, so both
                                        // branches send the same five values.
                                        Object[] parameters = new Object[] { title, message, String.Empty, notificatonType, APPUSER_MODELID };
                                        methodInfo.Invoke(o, parameters);
                                    }
                                }
                            }
                        }
                        else
                        {
                            methodInfo = type.GetMethod(CRTANDSNDTOAST_METHOD);
                            if (methodInfo != null)
                            {
                                object o = Activator.CreateInstance(type);
                                if (o != null)
                                {
                                    Object[] parameters = new Object[] { title, message, args, notificatonType, APPUSER_MODELID };
                                    methodInfo.Invoke(o, parameters);
                                }
                            }
                        }
                    }
                }
                catch (Exception exX)
                {
                    // Any exception from loading, reflection or the invoked methods ends up here
                    // and is only written to the console. Reflection wraps exceptions thrown
                    // inside invoked methods in TargetInvocationException, so ToString shows both.
                    Console.WriteLine("Error in ZenWin8UtilsUIWrapper::ShowToast  " + exX.ToString());
                }
            }
        }

        /// <summary>
        /// Convenience overload that sends the toast whatever mode the user is in.
        /// </summary>
        public static void ShowToast(string title, string message, string notificatonType)
        {
            ShowToast(title, message, notificatonType, false);
        }

        /// <summary>
        /// Same shortcut steps as ShowToast, except that the DLL is looked for only beside the
        /// executable and Talsario_Home is not read.
        /// </summary>
        public static void CreateShortcut()
        {
            MethodInfo methodInfo = null;
            // Must match the folder and file built from TALSARIO_SHTCUT_FOLDER and SHORTCUT_NAME,
            // or the existence check will never see the created shortcut.
            string shortcutPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), @"Novell TalsaRio\ZENSystemUpdate.lnk");
            try
            {
                string zenBinLoc = Assembly.GetExecutingAssembly().Location.Replace(Assembly.GetExecutingAssembly().GetName().Name + ".exe", String.Empty);
                FileInfo zenw8utilsFile = new FileInfo(System.IO.Path.Combine(zenBinLoc, ZEN_WIN8UTILSUI));
                if (zenw8utilsFile.Exists)
                {
                    Assembly a = Assembly.Load(System.IO.File.ReadAllBytes(System.IO.Path.Combine(zenBinLoc, ZEN_WIN8UTILSUI)));
                                Type[] types = a.GetTypes();
                                Type type = types.Where(x => x.Name.Equals(TALSARIO_TOASTMSGMGR_CLASS)).FirstOrDefault();
                    // The same once-only check as in ShowToast: when a shortcut is already
                    // present, nothing is created or marked.
                    if (!System.IO.File.Exists(shortcutPath) && type != null)
                    {
                        //Create the folder
                        DirectoryInfo shortcutFolderInfo = new DirectoryInfo(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), TALSARIO_SHTCUT_FOLDER));
                        if (!shortcutFolderInfo.Exists)
                        {
                            shortcutFolderInfo.Create();
                        }
                        methodInfo = type.GetMethod(CREATE_SHORTCUT_METHOD);
                        if (methodInfo != null)
                        {
                            object o = Activator.CreateInstance(type);
                            if (o != null)
                            {
                                Object[] parameters = new Object[] { Assembly.GetExecutingAssembly().Location, APPUSER_MODELID, shortcutFolderInfo.FullName, SHORTCUT_NAME };
                                methodInfo.Invoke(o, parameters);
                            }
                            
                            if (o != null)
                            {
                                methodInfo = type.GetMethod(MRKFORDELONREBOOT_METHOD);
                                object[] scParam = new object[] { System.IO.Path.Combine(shortcutFolderInfo.FullName, SHORTCUT_NAME) };
                                methodInfo.Invoke(o, scParam);
                            }
                        }
                    }
                }
            }
            catch (Exception xx)
            {
                Console.WriteLine("Error in ZenWin8UtilsUIWrapper::CreateShortcut " + xx.ToString());
            }
        }

        public static void DeleteShortcut()
        {
            // Deletes only the .lnk file and leaves the Novell TalsaRio folder in place. Unlike
            // the other two methods it catches nothing, so an IO or permission error reaches the
            // caller. A missing file makes this a no-op.
            FileInfo shortcutFile = new FileInfo(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), @"Novell TalsaRio\ZENSystemUpdate.lnk"));
            if (shortcutFile.Exists)
            {
                shortcutFile.Delete();
            }
        }
    }
}
