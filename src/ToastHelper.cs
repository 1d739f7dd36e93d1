/*
 * Shows toast notifications built from a string array and writes a Start menu shortcut that
 * carries the same APP_ID the toast notifier uses. CreateWinP8Toast hands the strings to
 * StartToast on a background thread. StartToast reads the OS caption through WMI, picks an
 * image-and-text or a text-only template, fills its text elements and shows the toast. Activating
 * a toast runs toast_Activated, which shows the main window on the WPF dispatcher. The
 * TryCreateShortcut overloads call InstallShortcut and turn any exception into false.
 */
using System;
using System.Linq;
using Windows.UI.Notifications;
using Windows.Data.Xml.Dom;
using System.Management;
using SmartClipboardBRIVERIA.ShellHelpers;
using System.Runtime.InteropServices;
using MS.WindowsAPICodePack.Internal;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using System.Reflection;
using System.Windows;
namespace SmartClipboardBRIVERIA
{
    public class ToastHelper
    {
        public static readonly String APP_ID = "BRIVERIA HiPost";
        public static readonly String ShortcutPath = @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\BRIVERIA\BRIVERIA HiPost.lnk";
        /// <summary>
        /// Shows nothing unless contents holds at least two strings. The work runs on a new
        /// background thread so the WMI query does not block the caller, and any exception raised
        /// there is only logged.
        /// </summary>
        public static void CreateWinP8Toast(string[] contents)
        {
            LogWriter<ToastHelper>.log_info("Enter", "CreateWinP8Toast");
            if (contents == null || contents.Length <=1)
            {
                LogWriter<ToastHelper>.log_info("Enter", "CreateWinP8Toast");
                return;
            }
            System.Threading.Thread show_task = new System.Threading.Thread(() =>
            {
                try
                {
                    StartToast(contents);
                }
                catch (Exception ex)
                {
                    LogWriter<ToastHelper>.log_error(ex.Message, ex.HResult, "CreateWinP8Toast");
                }
            })
            {
                // A background thread does not keep the process alive if the app exits before the
                // toast is shown.
                IsBackground = true
            };
            show_task.Start();
            LogWriter<ToastHelper>.log_info("Quit", "CreateWinP8Toast");
        }
        /// <summary>
        /// contents[i] goes into the i-th text element, so extra strings are dropped and unmatched
        /// elements stay empty. For example, three strings with a two-line template show only the
        /// first two.
        /// </summary>
        private static void StartToast(string[] contents) 
        {
            LogWriter<ToastHelper>.log_info("Enter", "StartWin8Toast");
            bool isWin10 = false;
            string caption = string.Empty;
            // Only the first result's Caption is read; with no result the caption stays empty and
            // the text-only template is chosen.
            using (ManagementObjectSearcher OS = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
            using (ManagementObjectCollection osItems = OS.Get())
            {
                foreach (var osItem in osItems)
                {
                    caption = (string)osItem["Caption"];
                    break;
                }
            }
            LogWriter<ToastHelper>.log_info("OS Caption:" + caption, "StartWin8Toast");
            isWin10 = caption.Contains("10") || caption.Contains("11");
            XmlDocument toastXml = ToastNotificationManager.GetTemplateContent(isWin10 ? Windows.UI.Notifications.ToastTemplateType.ToastImageAndText02 : Windows.UI.Notifications.ToastTemplateType.ToastText02);
            XmlNodeList txtEl = toastXml.GetElementsByTagName("text");
            for (int i = 0; i < txtEl.Length; i++)
            {
                if (contents.Length > i)
                {
                    txtEl[i].AppendChild(toastXml.CreateTextNode(contents[i]));
                }
            }
            if (isWin10)
            {
                // The image has to be HiPost.png next to the entry assembly, passed as a file URI.
                var exePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                var imgPath = "file:///" + exePath + @"\HiPost.png";
                XmlElement imgEl = (XmlElement)toastXml.GetElementsByTagName("image")[0];
                imgEl.SetAttribute("src", imgPath);
            }
            ToastNotification toast = new ToastNotification(toastXml);
            toast.Activated += toast_Activated;
            ToastNotificationManager.CreateToastNotifier(ToastHelper.APP_ID).Show(toast);
            LogWriter<ToastHelper>.log_info("Quit", "StartWin8Toast");
        }
        /// <summary>
        /// Dispatcher.Invoke moves the window call onto the UI thread. Any exception, including the
        /// null that results when Application.Current is not an App, is logged and swallowed.
        /// </summary>
        static void toast_Activated(ToastNotification sender, object args)
        {
            LogWriter<ToastHelper>.log_info("Enter", "toast_Activated");
            try
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    (Application.Current as App).GetRealMainWindow().ThisShow();
                }));
            }
            catch (Exception ex)
            {
                LogWriter<Data.SQLiteDB>.log_error(ex.Message, ex.HResult, "toast_Activated");
            }
            LogWriter<ToastHelper>.log_info("Quit", "toast_Activated");
        }
        /// <summary>
        /// Uses ShortcutPath without pinning; any exception gives false and is not logged.
        /// </summary>
        public static bool TryCreateShortcut()
        {
            try
            {
                ToastHelper.InstallShortcut(ShortcutPath);
                return true;
            }
            catch { }
            return false;
        }
        public static bool TryCreateShortcut(String shortcutPath)
        {
            return TryCreateShortcut(shortcutPath, false);
        }
        public static bool TryCreateShortcut(String shortcutPath, bool pinToStartMenu)
        {
            try
            {
                ToastHelper.InstallShortcut(shortcutPath, pinToStartMenu);
                return true;
            }
            catch { }
            return false;
        }
        private static void InstallShortcut(String shortcutPath)
        {
            InstallShortcut(shortcutPath, false);
        }
        /// <summary>
        /// Builds one CShellLink COM object and reaches it through three interfaces cast from the
        /// same instance: IShellLinkW for the target, IPropertyStore for the properties and
        /// IPersistFile to save. Each HRESULT is passed to ErrorHelper.VerifySucceeded.
        /// </summary>
        private static void InstallShortcut(String shortcutPath,
            bool pinToStartMenu)
        {
            // Find the path to the current executable
            LogWriter<App>.log_info("Begin", "InstallShortcut");
            // The target is a fixed executable name in the entry assembly's folder, not
            // necessarily the entry assembly itself.
            String exePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location) + @"\SmartClipboardBRIVERIA.exe";
            IShellLinkW newShortcut = (IShellLinkW)new CShellLink();
                
			// Create a shortcut to the exe
            ErrorHelper.VerifySucceeded(newShortcut.SetPath(exePath));
            ErrorHelper.VerifySucceeded(newShortcut.SetArguments(""));

            // Open the shortcut property store, set the AppUserModelId property
            IPropertyStore newShortcutProperties = (IPropertyStore)newShortcut;

            // SetValue only stages the value; nothing is stored in the link until Commit below.
            using (PropVariant appId = new PropVariant(APP_ID))
            {
                ErrorHelper.VerifySucceeded(newShortcutProperties.SetValue(
                    SystemProperties.System.AppUserModel.ID, appId));

            }

            // The key is set to 1 only when pinToStartMenu is false; otherwise it is left unset.
            if (!pinToStartMenu)
            {
                // Do not pin to Start on install
                using (PropVariant pintotaskbar = new PropVariant(1))
                {
                    PropertyKey PinToTaskbarKey = new PropertyKey(
                        new Guid("{9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3}"), 12);
                    ErrorHelper.VerifySucceeded(newShortcutProperties.SetValue(
                        PinToTaskbarKey, pintotaskbar));
                }
            }

            // Commit has to follow every SetValue and precede Save so that the properties are in
            // the written file.
            ErrorHelper.VerifySucceeded(newShortcutProperties.Commit());

            IPersistFile newShortcutSave = (IPersistFile)newShortcut;
            ErrorHelper.VerifySucceeded(newShortcutSave.Save(shortcutPath, true));
            LogWriter<App>.log_info("Exit", "InstallShortcut");
        }
    }
}
