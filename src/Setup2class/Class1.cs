/*
 * Installer action that first waits until no "acad" process is running, then writes per-user
 * AutoCAD registry settings for each listed release found under HKEY_CURRENT_USER. For each
 * release key, RegisterRelease walks every product subkey and rewrites the two demand-load entries
 * under Applications. It then either builds a default profile with a trusted path, or updates each
 * existing profile's printer folders and trusted paths. AddPrinterString is the shared helper that
 * prepends a path to a semicolon-separated registry value unless the value already contains it.
 * All file paths are built by plain concatenation onto the installer's targetdir parameter.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections;
using System.Security.Principal;
using Microsoft.Win32;
using System.IO;

namespace Setup2class
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling discover this class and run it as a custom action.
    /// </summary>
    [RunInstaller(true)]
    public class Installer1 : Installer
    {
        /// <summary>
        /// Designer container; it is created in InitializeComponent and released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public Installer1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The registry edits happen only after the CAD process check passes, and base.Install runs
        /// last, after all of them.
        /// </summary>
        public override void Install(IDictionary stateSaver)  //安装结束阶段
        {
            // Supplied by the setup as a custom action parameter; later concatenations put
            // "Sqsplot\" directly after it, so it must end with a path separator.
            string targetdir = Context.Parameters["targetdir"];//安装文件夹

            // The loop repeats only through the Retry branch; the success path runs once and
            // leaves through the break at the end.
            while (true)
            {
                // Process names are matched without the ".exe" extension; an empty array means no
                // CAD instance is open.
                Process[] processes = Process.GetProcessesByName("acad");//检测CAD进程
                if (processes.Length != 0)
                {
                    DialogResult res = MessageBox.Show("检测到CAD正在运行，请关闭CAD后点击重试继续安装！", "安装提示",
                         MessageBoxButtons.RetryCancel, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1,
                        MessageBoxOptions.DefaultDesktopOnly);
                    // Retry goes back to the process check, so the prompt reappears until CAD is
                    // closed or the user cancels.
                    if (res == DialogResult.Retry)
                    {
                        continue;
                    }
                    else
                    {
                        // An InstallException thrown from Install makes the installer roll back,
                        // and no registry values have been written yet at this point.
                        throw new InstallException("检测到CAD正在运行，安装已取消！");//中止安装，由安装程序回滚
                    }
                }

                // Roaming folder of the account running the installer; it is the root of the
                // plotter folders written into the profiles.
                string userAppDataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);//获取当前用户的appdata\roaming文件夹的地址

                // Each call covers one registry release key. The rows differ in plot subfolder,
                // menu dll name, plotters folder, default profile name and the two trusted-path
                // fragments. A release with no key under the current user is skipped inside the
                // call.
                RegisterRelease(targetdir, userAppDataPath, "R17.0", "plot07", "M17", "Plotters17", @"<<未命名配置>>", "Sqsplot07;", "Sqsplot07;");
                RegisterRelease(targetdir, userAppDataPath, "R17.1", "plot07", "M17", "Plotters17", @"<<未命名配置>>", "Sqsplot;", "Sqsplot07;");
                RegisterRelease(targetdir, userAppDataPath, "R17.2", "plot07", "M17", "Plotters17", @"<<未命名配置>>", "Sqsplot;", "Sqsplot07;");
                RegisterRelease(targetdir, userAppDataPath, "R18.0", "plot10", "M18", "Plotters18", @"初始设置配置", "Sqsplot;", "Sqsplot10;");
                RegisterRelease(targetdir, userAppDataPath, "R18.1", "plot10", "M18", "Plotters18", @"<<未命名配置>>", "Sqsplot;", "Sqsplot10;");
                RegisterRelease(targetdir, userAppDataPath, "R18.2", "plot10", "M18", "Plotters18", @"<<未命名配置>>", "Sqsplot;", "Sqsplot10;");
                RegisterRelease(targetdir, userAppDataPath, "R19.0", "plot13", "M19", "Plotters19", @"<<未命名配置>>", @"Sqsplot\plot13;", @"Sqsplot\plot13;");
                RegisterRelease(targetdir, userAppDataPath, "R19.1", "plot13", "M19", "Plotters19", @"<<未命名配置>>", @"Sqsplot\plot13;", @"Sqsplot\plot13;");
                RegisterRelease(targetdir, userAppDataPath, "R20.0", "plot13", "M20", "Plotters20", @"<<未命名配置>>", @"Sqsplot\plot13;", @"Sqsplot\plot13;");
                RegisterRelease(targetdir, userAppDataPath, "R20.1", "plot13", "M20", "Plotters20", @"<<未命名配置>>", @"Sqsplot\plot13;", @"Sqsplot\plot13;");
                RegisterRelease(targetdir, userAppDataPath, "R21.0", "plot13", "M21", "Plotters21", @"<<未命名配置>>", @"Sqsplot\plot13;", @"Sqsplot\plot13;");
                RegisterRelease(targetdir, userAppDataPath, "R22.0", "plot13", "M22", "Plotters22", @"<<未命名配置>>", @"Sqsplot\plot13;", @"Sqsplot\plot13;");
                RegisterRelease(targetdir, userAppDataPath, "R23.0", "plot13", "M23", "Plotters23", @"<<未命名配置>>", @"Sqsplot\plot13;", @"Sqsplot\plot13;");
                RegisterRelease(targetdir, userAppDataPath, "R23.1", "plot13", "M23", "Plotters23", @"<<未命名配置>>", @"Sqsplot\plot13;", @"Sqsplot\plot13;");
                RegisterRelease(targetdir, userAppDataPath, "R24.0", "plot13", "M24", "Plotters24", @"<<未命名配置>>", @"Sqsplot\plot13;", @"Sqsplot\plot13;");
                RegisterRelease(targetdir, userAppDataPath, "R24.1", "plot13", "M24", "Plotters24", @"<<未命名配置>>", @"Sqsplot\plot13;", @"Sqsplot\plot13;");
                RegisterRelease(targetdir, userAppDataPath, "R24.2", "plot13", "M24", "Plotters24", @"<<未命名配置>>", @"Sqsplot\plot13;", @"Sqsplot\plot13;");
                RegisterRelease(targetdir, userAppDataPath, "R24.3", "plot13", "M24", "Plotters24", @"<<未命名配置>>", @"Sqsplot\plot13;", @"Sqsplot\plot13;");
                RegisterRelease(targetdir, userAppDataPath, "R25.0", "plot25", "M25", "Plotters25", @"<<未命名配置>>", @"Sqsplot\plot25;", @"Sqsplot\plot25;");
                break;
            }

            // Reached only after every release has been processed.
            base.Install(stateSaver);

        }

        /// <summary>
        /// Name of the Applications subkey for the main dll; it is also written as that entry's
        /// DESCRIPTION.
        /// </summary>
        string ApplicationProductName = @"Sqsplot"; //加载项目名字
        /// <summary>
        /// Name of the Applications subkey for the menu dll.
        /// </summary>
        string ApplicationProductMenu = @"Sqsmenu"; //菜单加载项目名字
        /// <summary>
        /// Written as LOADCTRLS (this field) and MANAGED (next field) in both application entries.
        /// </summary>
        int ApplicationLOADCTRLS = 0x2;
        int ApplicationMANAGED = 0x1;

        /// <summary>
        /// 为一个CAD版本的所有产品注册加载项、菜单以及打印机和信任路径
        /// </summary>
        /// <param name="targetdir">安装文件夹</param>
        /// <param name="userAppDataPath">当前用户的appdata\roaming文件夹</param>
        /// <param name="release">CAD注册表版本号，如R17.0</param>
        /// <param name="plotFolder">加载项所在子文件夹，如plot07</param>
        /// <param name="menuName">菜单名称及其dll名称，如M17</param>
        /// <param name="plottersFolder">打印机配置文件夹名称，如Plotters17</param>
        /// <param name="defaultProfile">新建配置的名称</param>
        /// <param name="newProfileTrustedPath">新建配置时加入的信任路径</param>
        /// <param name="trustedPath">信任路径</param>
        private void RegisterRelease(string targetdir, string userAppDataPath, string release, string plotFolder, string menuName, string plottersFolder, string defaultProfile, string newProfileTrustedPath, string trustedPath)
        {
            // Example: release "R24.0" gives Software\Autodesk\AutoCAD\R24.0 under
            // HKEY_CURRENT_USER.
            string addAppPath = @"Software\Autodesk\AutoCAD\" + release;
            RegistryKey currentUserRelease = Registry.CurrentUser;
            RegistryKey appPathRk = currentUserRelease.OpenSubKey(addAppPath, true);
            // A missing key means this release has no per-user settings, so nothing is written for
            // it.
            if (appPathRk == null)
            {
                return;
            }

            RegistryKey keyRelease = Registry.CurrentUser;
            RegistryKey keyOpenRelease = keyRelease.OpenSubKey(addAppPath, true);
            // Each subkey is a product entry under the release, and every one gets its own
            // Applications and Profiles changes.
            String[] forRelease = keyOpenRelease.GetSubKeyNames();//获取当前用户内CAD的版本
            foreach (String f in forRelease)
            {
                String addCurAppPath = addAppPath + "\\" + f;
                RegistryKey currentUser = Registry.CurrentUser;
                RegistryKey curAppPathRk = currentUser.OpenSubKey(addCurAppPath, true);
                // CreateSubKey opens the key if it already exists, so this only guarantees
                // Applications is present before it is reopened below for writing.
                RegistryKey AppRelease = curAppPathRk.CreateSubKey("Applications");//在AutoCAD文件夹下获取或者创建Applications文件用于存放我们的dll
                AppRelease.Close();

                string addRegPATH = addAppPath + "\\" + f + @"\Applications";
                RegistryKey currentRegisterKey = Registry.CurrentUser;
                RegistryKey RegisterKey = currentRegisterKey.OpenSubKey(addRegPATH, true);
                // The names are read once and reused by both cleanup loops; the match is
                // case-insensitive, as the registry itself treats key names.
                String[] UnloadNames = RegisterKey.GetSubKeyNames();//获取已有加载项列表
                foreach (String str in UnloadNames)
                {
                    if (str.Equals(ApplicationProductName, StringComparison.OrdinalIgnoreCase))
                    {
                        // Deleting before recreating drops any values left by an earlier install,
                        // so the entry holds exactly the four values set next.
                        RegisterKey.DeleteSubKey(ApplicationProductName); //先卸载掉 Applications目录下的dll

                    }
                }
                RegistryKey rkmyNet = RegisterKey.CreateSubKey(ApplicationProductName);//在Applications目录下创建子项，用于存放我们的dll
                rkmyNet.SetValue("DESCRIPTION", ApplicationProductName, RegistryValueKind.String);
                rkmyNet.SetValue("LOADCTRLS", ApplicationLOADCTRLS, RegistryValueKind.DWord);
                // Example: targetdir "C:\Prog\" with plotFolder "plot13" gives
                // C:\Prog\Sqsplot\plot13\Sqsplot.dll; GetFullPath normalises the result.
                rkmyNet.SetValue("LOADER", Path.GetFullPath(targetdir + @"Sqsplot\" + plotFolder + @"\Sqsplot.dll"), RegistryValueKind.String);
                rkmyNet.SetValue("MANAGED", ApplicationMANAGED, RegistryValueKind.DWord);
                //开始制作自动化菜单 

                foreach (String str in UnloadNames)
                {
                    if (str.Equals(ApplicationProductMenu, StringComparison.OrdinalIgnoreCase))
                    {
                        RegisterKey.DeleteSubKey(ApplicationProductMenu); //先卸载掉 Applications目录下的菜单dll

                    }
                }
                RegistryKey rkmyNetMenu = RegisterKey.CreateSubKey(ApplicationProductMenu);//在Applications目录下创建子项，用于存放我们的菜单dll
                rkmyNetMenu.SetValue("DESCRIPTION", menuName, RegistryValueKind.String);
                rkmyNetMenu.SetValue("LOADCTRLS", ApplicationLOADCTRLS, RegistryValueKind.DWord);
                // The menu dll sits beside the main dll; with menuName "M24" and plotFolder
                // "plot13" the loader becomes ...\Sqsplot\plot13\M24.dll.
                rkmyNetMenu.SetValue("LOADER", Path.GetFullPath(targetdir + @"Sqsplot\" + plotFolder + @"\" + menuName + ".dll"), RegistryValueKind.String);
                rkmyNetMenu.SetValue("MANAGED", ApplicationMANAGED, RegistryValueKind.DWord);

                RegisterKey.Close();

                String profilesPath = addAppPath + "\\" + f + @"\Profiles";
                RegistryKey profilesRelease = Registry.CurrentUser;
                RegistryKey profilesOrT = profilesRelease.OpenSubKey(profilesPath, true);
                // Without a Profiles key, the chain
                // release\product\Profiles\defaultProfile\Variables is created one level at a
                // time, each level reopened writable before the next CreateSubKey.
                if (profilesOrT == null)
                {
                    String CADYEARLINE = addAppPath + "\\";
                    RegistryKey CADYEARLINER = Registry.CurrentUser;
                    RegistryKey CADYEARLINERK = CADYEARLINER.OpenSubKey(CADYEARLINE, true);
                    CADYEARLINERK.CreateSubKey(f);//创建CAD年份的注册表文件
                    CADYEARLINERK.Close();

                    String startAddPath = addAppPath + "\\" + f;
                    RegistryKey startRk = Registry.CurrentUser;
                    RegistryKey startRkOpen = startRk.OpenSubKey(startAddPath, true);
                    startRkOpen.CreateSubKey("Profiles");
                    startRkOpen.Close();

                    String startPath = addAppPath + "\\" + f + @"\Profiles";
                    RegistryKey startPathRk = Registry.CurrentUser;
                    RegistryKey startOpenRk = startPathRk.OpenSubKey(startPath, true);
                    startOpenRk.CreateSubKey(defaultProfile);
                    startOpenRk.Close();

                    String localPath = addAppPath + "\\" + f + @"\Profiles\" + defaultProfile;
                    RegistryKey localRk = Registry.CurrentUser;
                    RegistryKey localOpenRk = localRk.OpenSubKey(localPath, true);
                    localOpenRk.CreateSubKey(@"Variables");
                    localOpenRk.Close();

                    String lastLocalPath = addAppPath + "\\" + f + @"\Profiles\" + defaultProfile + @"\Variables";
                    RegistryKey lastLocalRk = Registry.CurrentUser;
                    RegistryKey lastLocalOpenRk = lastLocalRk.OpenSubKey(lastLocalPath, true);

                    // GetValue returns null when TRUSTEDPATHS is absent, so ToString throws and
                    // the catch writes the path on its own.
                    try
                    {
                        String oldValue = lastLocalOpenRk.GetValue("TRUSTEDPATHS").ToString();//获取原始值
                        // This branch prepends the newProfileTrustedPath fragment, while the
                        // fallback below writes the trustedPath fragment.
                        lastLocalOpenRk.SetValue("TRUSTEDPATHS", AddPrinterString(oldValue, Path.GetFullPath(targetdir + newProfileTrustedPath)), RegistryValueKind.String);//将原始值和我们的路径一起添加
                    }
                    catch (System.Exception) //如果未读到原始值 则只写入我们的路径
                    {
                        lastLocalOpenRk.SetValue("TRUSTEDPATHS", Path.GetFullPath(targetdir + trustedPath), RegistryValueKind.String);
                    }

                    lastLocalOpenRk.Close();

                }
                else
                {   //根据Profiles文件夹下有几个子项（不同配置）进行修改每一个的“配置设定”
                    // Every existing profile is updated, not only the active one.
                    String[] forKeyValuNames = profilesOrT.GetSubKeyNames();//获取该目录下的所有子键名称
                    foreach (String names in forKeyValuNames)
                    {
                        String AddLinesPath = addAppPath + "\\" + f + @"\Profiles\" + names;
                        RegistryKey LinesPath = Registry.CurrentUser;
                        RegistryKey LinesPathOpen = LinesPath.OpenSubKey(AddLinesPath, true);
                        // Ensures both subkeys exist, so the OpenSubKey calls below find them.
                        LinesPathOpen.CreateSubKey(@"Variables");
                        LinesPathOpen.CreateSubKey(@"General");

                        String forAddLinesPath = addAppPath + "\\" + f + @"\Profiles\" + names + @"\General";
                        RegistryKey forLinesPath = Registry.CurrentUser;
                        RegistryKey forLinesPathOpen = forLinesPath.OpenSubKey(forAddLinesPath, true);
                        String[] forLinesPathOpenNames = forLinesPathOpen.GetValueNames();//获取配置注册表的General目录下的值
                        // Printer folders are prepended only to values already present in General;
                        // a value that is absent stays absent.
                        foreach (String generalNames in forLinesPathOpenNames)
                        {
                            if (generalNames.Equals(@"PrinterConfigDir"))
                            {
                                string valueDirB = forLinesPathOpen.GetValue(@"PrinterConfigDir").ToString();
                                // Example: with plottersFolder "Plotters24" the added entry is
                                // <roaming>\Autodesk\SqsPlotters\Plotters24; and it goes in front
                                // of the existing folders.
                                forLinesPathOpen.SetValue(@"PrinterConfigDir", AddPrinterString(valueDirB, userAppDataPath + @"\Autodesk\SqsPlotters\" + plottersFolder + @";"), RegistryValueKind.String);
                            }

                            if (generalNames.Equals(@"PrinterDescDir"))
                            {
                                string valueDirB = forLinesPathOpen.GetValue(@"PrinterDescDir").ToString();
                                forLinesPathOpen.SetValue(@"PrinterDescDir", AddPrinterString(valueDirB, userAppDataPath + @"\Autodesk\SqsPlotters\" + plottersFolder + @"\PMP Files" + @";"), RegistryValueKind.String);
                            }

                            if (generalNames.Equals(@"PrinterStyleSheetDir"))
                            {
                                string valueDirB = forLinesPathOpen.GetValue(@"PrinterStyleSheetDir").ToString();
                                // Plot styles share one folder across all releases, unlike the
                                // per-release plotter folders.
                                forLinesPathOpen.SetValue(@"PrinterStyleSheetDir", AddPrinterString(valueDirB, userAppDataPath + @"\Autodesk\SqsPlotters\Plot Styles" + @";"), RegistryValueKind.String);
                            }
                        }

                        String lastPath = addAppPath + "\\" + f + @"\Profiles\" + names + @"\Variables";
                        RegistryKey forlastLocalRk = Registry.CurrentUser;
                        RegistryKey forlastLocalRkOpen = forlastLocalRk.OpenSubKey(lastPath, true);

                        // Same null-to-exception fallback as the new-profile branch, but here both
                        // the try and the catch use trustedPath.
                        try
                        {
                            String oldValue = forlastLocalRkOpen.GetValue("TRUSTEDPATHS").ToString();//获取原始值
                            forlastLocalRkOpen.SetValue("TRUSTEDPATHS", AddPrinterString(oldValue, Path.GetFullPath(targetdir + trustedPath)), RegistryValueKind.String);//将原始值和我们的路径一起添加

                        }
                        catch (System.Exception) //如果未读到原始值 则只写入我们的路径
                        {
                            forlastLocalRkOpen.SetValue("TRUSTEDPATHS", Path.GetFullPath(targetdir + trustedPath), RegistryValueKind.String);
                        }
                        LinesPathOpen.Close();
                        forlastLocalRkOpen.Close();
                    }
                }
            }
        }

        /// <summary>
        /// 注册表字符串中已包含待添加字符串（不区分大小写）时原样返回，否则将待添加字符串加在最前面
        /// </summary>
        /// <param name="registryValue">注册表字符串</param>
        /// <param name="addStr">待添加字符串</param>
        /// <returns></returns>
        private string AddPrinterString(string registryValue, string addStr)
        {
            // Both strings are upper-cased, so a path already present in any letter case is not
            // added twice; a null registryValue would throw here. Example: registryValue "C:\A;"
            // with addStr "D:\B;" returns "D:\B;C:\A;".
            if (registryValue.ToUpper().Contains(addStr.ToUpper()))
            {
                return registryValue;
            }
            else
                return addStr + registryValue;
        }

        /// <summary>
        /// The container is released only on explicit disposal, and the base installer then does
        /// its own cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container that Dispose later releases.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
