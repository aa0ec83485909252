/*
 * Tests Installer1.Install against the current user's AutoCAD registry tree. Each test starts from
 * an emptied tree, seeds product and profile keys, runs Install with a fixed install folder, then
 * reads the values back. The tests cover the autoload entries for each installed product, the
 * printer folders and trusted path added to each profile, and the prompt shown while an acad
 * process runs. All tests share that registry tree and the open forms, so parallel runs are turned
 * off.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Setup2class
{
    /// <summary>
    /// Installer1 各项工作的测试：每个测试先清空当前用户的 AutoCAD 注册表，写入自己的输入，再像安装程序一样调用 Install
    /// </summary>
    public class Installer1Tests
    {
        const string AutoCADPath = @"Software\Autodesk\AutoCAD";
        const string TargetDir = "/opt/Sqs/"; //安装文件夹，以分隔符结尾
        /// <summary>
        /// The printer folder expected in front of the profile paths; it ends with a separator so
        /// names such as Plotters24 can be appended.
        /// </summary>
        static readonly string SqsPlotters = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Autodesk\SqsPlotters\";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts without AutoCAD keys;
        /// false keeps a missing tree from throwing.
        /// </summary>
        public Installer1Tests()
        {
            Registry.CurrentUser.DeleteSubKeyTree(AutoCADPath, false);
        }

        /// <summary>
        /// 在 AutoCAD 注册表下建键，给出值名时同时写入该值
        /// </summary>
        static void Seed(string key, string name = null, string value = null)
        {
            // CreateSubKey also creates missing parent keys, so seeding a profile key creates its
            // product key too.
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(AutoCADPath + @"\" + key))
            {
                if (name != null)
                {
                    rk.SetValue(name, value);
                }
            }
        }

        /// <summary>
        /// 读 AutoCAD 注册表下的值，键或值不存在时为 null
        /// </summary>
        static object Read(string key, string name)
        {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(AutoCADPath + @"\" + key))
            {
                return rk == null ? null : rk.GetValue(name);
            }
        }

        /// <summary>
        /// 做安装程序所做的：设置安装文件夹并调用 Install，它应在30秒内结束
        /// </summary>
        static void Install()
        {
            Installer1 installer = new Installer1();
            installer.Context = new InstallContext();
            installer.Context.Parameters["targetdir"] = TargetDir;
            // Install runs on a pool thread so Answer can close its prompt. Wait returns false
            // after 30 s, which fails the test, and an exception from Install comes out wrapped in
            // AggregateException.
            Assert.True(Task.Run(() => installer.Install(new Hashtable())).Wait(30000));
        }

        [Fact]
        public void AutoloadIsWrittenForEveryInstalledProductAndReplacesTheOldOne()
        {
            Seed(@"R19.1\ACAD-D001:804");
            // The existing Sqsplot entry carries an extra value that must not survive.
            Seed(@"R24.0\ACAD-4101:804\Applications\Sqsplot", "STALE", "old");
            Seed(@"R24.0\ACAD-4100:409");

            Install();

            // Each pair is a product and the menu name expected from its major version, e.g. R19.1
            // gives M19 and a loader ending in plot13\M19.dll.
            foreach (string[] product in new[] { new[] { @"R19.1\ACAD-D001:804", "M19" }, new[] { @"R24.0\ACAD-4101:804", "M24" }, new[] { @"R24.0\ACAD-4100:409", "M24" } })
            {
                string apps = product[0] + @"\Applications\";
                Assert.Equal("Sqsplot", Read(apps + "Sqsplot", "DESCRIPTION"));
                Assert.Equal(TargetDir + @"Sqsplot\plot13\Sqsplot.dll", Read(apps + "Sqsplot", "LOADER"));
                Assert.Equal(product[1], Read(apps + "Sqsmenu", "DESCRIPTION"));
                Assert.Equal(TargetDir + @"Sqsplot\plot13\" + product[1] + ".dll", Read(apps + "Sqsmenu", "LOADER"));
                foreach (string app in new[] { "Sqsplot", "Sqsmenu" })
                {
                    // These must come back as integers, as DWORD values do, not as strings.
                    Assert.Equal(2, Read(apps + app, "LOADCTRLS"));
                    Assert.Equal(1, Read(apps + app, "MANAGED"));
                }
            }
            // The old key is replaced, not merged, and no version that was not seeded gets keys.
            Assert.Null(Read(@"R24.0\ACAD-4101:804\Applications\Sqsplot", "STALE"));
            Assert.Null(Registry.CurrentUser.OpenSubKey(AutoCADPath + @"\R25.0"));
        }

        [Fact]
        public void PrinterFoldersGoInFrontOfTheSetOnesOnlyOnce()
        {
            string general = @"R24.0\ACAD-4101:804\Profiles\A\General";
            string upperCase = @"R24.0\ACAD-4101:804\Profiles\B\General";
            Seed(general, "PrinterConfigDir", @"C:\Own\Plotters;");
            Seed(general, "PrinterDescDir", @"C:\Own\PMP Files;");
            // Profile B already has the Sqs folder, but in upper case, so the comparison must
            // ignore case and leave B as it is.
            string alreadyThere = (SqsPlotters + @"Plotters24;").ToUpper() + @"C:\Own\Plotters;";
            Seed(upperCase, "PrinterConfigDir", alreadyThere);

            Install();
            // A second run must not add the folder again.
            Install();

            Assert.Equal(SqsPlotters + @"Plotters24;C:\Own\Plotters;", Read(general, "PrinterConfigDir"));
            Assert.Equal(SqsPlotters + @"Plotters24\PMP Files;C:\Own\PMP Files;", Read(general, "PrinterDescDir"));
            Assert.Null(Read(general, "PrinterStyleSheetDir"));
            Assert.Equal(alreadyThere, Read(upperCase, "PrinterConfigDir"));
        }

        [Fact]
        public void TrustedPathGoesInFrontAloneOrIntoANewDefaultProfile()
        {
            Seed(@"R24.0\ACAD-4101:804\Profiles\A\Variables", "TRUSTEDPATHS", @"C:\Own;");
            // B has Variables without TRUSTEDPATHS, 4100 has no profiles at all, and R18.0 is an
            // older version.
            Seed(@"R24.0\ACAD-4101:804\Profiles\B\Variables");
            Seed(@"R24.0\ACAD-4100:409");
            Seed(@"R18.0\ACAD-8001:804");

            Install();

            Assert.Equal(TargetDir + @"Sqsplot\plot13;C:\Own;", Read(@"R24.0\ACAD-4101:804\Profiles\A\Variables", "TRUSTEDPATHS"));
            Assert.Equal(TargetDir + @"Sqsplot\plot13;", Read(@"R24.0\ACAD-4101:804\Profiles\B\Variables", "TRUSTEDPATHS"));
            Assert.Equal(TargetDir + @"Sqsplot\plot13;", Read(@"R24.0\ACAD-4100:409\Profiles\<<未命名配置>>\Variables", "TRUSTEDPATHS"));
            // The older version gets another default profile name and the folder Sqsplot10 in
            // place of Sqsplot\plot13.
            Assert.Equal(TargetDir + "Sqsplot10;", Read(@"R18.0\ACAD-8001:804\Profiles\初始设置配置\Variables", "TRUSTEDPATHS"));
        }

        /// <summary>
        /// 在另一线程等安装提示框出现，先做 before，再以 result 关闭它；返回是否见到了提示框
        /// </summary>
        static Func<bool> Answer(DialogResult result, Action before)
        {
            bool answered = false;
            Thread thread = new Thread(() =>
            {
                // Polls every 100 ms for at most 300 rounds, 30 s in all, which matches the wait
                // in Install.
                for (int i = 0; i < 300 && !answered; i++)
                {
                    Thread.Sleep(100);
                    // Only the first open form is checked, and only once its handle exists and its
                    // title matches the prompt.
                    Form box = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                    if (box != null && box.IsHandleCreated && box.Text == "安装提示")
                    {
                        before();
                        answered = true;
                        // Setting DialogResult closes the modal form, and BeginInvoke does this on
                        // the form's own thread.
                        box.BeginInvoke((MethodInvoker)(() => box.DialogResult = result));
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return () => answered;
        }

        [Fact]
        public void RunningCadIsAskedAboutCancelFailsTheSetupRetryRegisters()
        {
            Seed(@"R24.0\ACAD-4101:804");
            // A copy of sleep named acad keeps a process by that name running for 60 s during both
            // installs.
            string acadPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "acad");
            Directory.CreateDirectory(Path.GetDirectoryName(acadPath));
            File.Copy("/bin/sleep", acadPath);
            Process acad = Process.Start(acadPath, "60");
            try
            {
                Func<bool> cancelled = Answer(DialogResult.Cancel, () => { });
                // Cancel must fail the setup with InstallException, wrapped by Task.Wait, and
                // leave no Applications key.
                Assert.IsType<InstallException>(Assert.Throws<AggregateException>(() => Install()).InnerException);
                Assert.True(cancelled());
                Assert.Null(Registry.CurrentUser.OpenSubKey(AutoCADPath + @"\R24.0\ACAD-4101:804\Applications"));

                // Retry is pressed only after acad has exited, so this install must register.
                Func<bool> retried = Answer(DialogResult.Retry, () => { acad.Kill(); acad.WaitForExit(); });
                Install();
                Assert.True(retried());
                Assert.Equal("Sqsplot", Read(@"R24.0\ACAD-4101:804\Applications\Sqsplot", "DESCRIPTION"));
            }
            finally
            {
                // Stops the fake acad if a failed assertion left it running, then removes its temp
                // folder.
                if (!acad.HasExited)
                {
                    acad.Kill();
                }
                Directory.Delete(Path.GetDirectoryName(acadPath), true);
            }
        }
    }
}
