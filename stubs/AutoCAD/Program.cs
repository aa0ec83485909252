// 替身：不是 AutoCAD，只在当前用户的注册表中写下一个已安装的 AutoCAD 产品所留下的键，供试用与测试安装程序
using System;
using Microsoft.Win32;

namespace Setup2class
{
    /// <summary>
    /// 用法 AutoCAD.exe 版本号 产品 [配置]，如 R24.0 ACAD-4101:804 "&lt;&lt;未命名配置&gt;&gt;"
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            RegistryKey product = Registry.CurrentUser.CreateSubKey(@"Software\Autodesk\AutoCAD\" + args[0] + @"\" + args[1]);//已安装的CAD产品
            if (args.Length > 2)
            {
                //启动过的CAD在配置中写下自己的打印机与信任路径文件夹
                string cadDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Autodesk\AutoCAD\" + args[0] + @"\";
                string profilePath = @"Profiles\" + args[2] + @"\";
                RegistryKey general = product.CreateSubKey(profilePath + "General");
                general.SetValue("PrinterConfigDir", cadDataPath + @"Plotters;", RegistryValueKind.String);
                general.SetValue("PrinterDescDir", cadDataPath + @"Plotters\PMP Files;", RegistryValueKind.String);
                general.SetValue("PrinterStyleSheetDir", cadDataPath + @"Plotters\Plot Styles;", RegistryValueKind.String);
                general.Close();
                RegistryKey variables = product.CreateSubKey(profilePath + "Variables");
                variables.SetValue("TRUSTEDPATHS", cadDataPath + @"Support;", RegistryValueKind.String);
                variables.Close();
            }
            product.Close();
        }
    }
}
