/*
 * Runs Installer1.Install outside Windows Installer, taking the install folder from the first
 * command-line argument.
 */
using System.Collections;
using System.Configuration.Install;

namespace Setup2class
{
    /// <summary>
    /// 示例启动：代替安装程序（Windows Installer 经 InstallUtil）调用自定义操作，用法 Install.exe 安装文件夹/
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Installer1 installer = new Installer1();
            installer.Context = new InstallContext();
            // With no argument, args[0] throws here.
            installer.Context.Parameters["targetdir"] = args[0];//安装文件夹，与[TARGETDIR]\一样以分隔符结尾
            installer.Install(new Hashtable());
        }
    }
}
