/*
 * Each test lays out the files for one check under the test application's folder, using the base
 * class's helpers, and then asserts on the rows the report lists under that check's title. A
 * setting that outlives a single test is changed inside try and put back in finally, so later
 * tests start from the defaults again. Examples are an environment variable, the log path and a
 * folder in the shared bin. The metadata test builds the report once and reads two titles from
 * that one report.
 */
using System;
using System.IO;
using System.Linq;
using VALRELIO.Runtime.Common.Logging;
using Xunit;

namespace VALRELIO.Runtime.Diagnostics.Tests
{
    /// <summary>Each check's findings, through DiagnosticReportManager as the module joins the checks.</summary>
    public class CheckTests : TestApplication
    {
        /// <summary>
        /// The services file has one tab-separated line per service: a name, a display name and two
        /// numeric fields. The test gives each field as written and does not interpret the numbers.
        /// </summary>
        [Fact]
        public void WindowsServices_ReportDisabledStoppedManualDtcAndMissingServices()
        {
            string services = Write("MSMQ\tMessage Queuing\t4\t1\nMSDTC\tDistributed Transaction Coordinator\t3\t4\n", "services.txt");
            // The check reads its services from the file this variable names. The finally block
            // clears the variable so that no other test in the process sees it.
            Environment.SetEnvironmentVariable("VALRELIO_SERVICES_FILE", services);
            try
            {
                // With this file the test expects three rows, in this order: MSMQ twice, then
                // MSDTC. The test name lists the cases they cover.
                Assert.Collection(Rows("检查服务系统状态是否正常"),
                    row => Assert.StartsWith("MSMQ\tMessage Queuing\t服务被禁用", row),
                    row => Assert.StartsWith("MSMQ\tMessage Queuing\t服务当前状态为【停止】", row),
                    row => Assert.StartsWith("MSDTC\tDistributed Transaction Coordinator\t分布式协调器服务启动状态应设置为【自动启动】", row));

                // MSMQ now carries other numeric fields, and MSDTC is gone. The single expected
                // row is a lookup error for MSDTC, with "-" in the display-name column, so this
                // MSMQ line yields no row.
                File.WriteAllText(services, "MSMQ\tMessage Queuing\t2\t4\n");
                Assert.StartsWith("MSDTC\t-\t查找服务出错", Assert.Single(Rows("检查服务系统状态是否正常")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("VALRELIO_SERVICES_FILE", null);
            }
        }

        [Fact]
        public void DataSources_ReportOnlyTheSourceThatFailsToOpen()
        {
            // Type.GetType is called with throwOnError true when section.config is read, so the
            // type and assembly names here must resolve. Otherwise the configuration fails to load
            // instead of yielding a report row.
            Write("<sections><section name=\"dataSources\" type=\"VALRELIO.Runtime.Config.Runtime.DataSourceConfigSection, VALRELIO.Runtime\" /></sections>", "Biz", "section.config");
            // biz.config sits under Biz\Config, the default BizConfigDirectory under the
            // application folder. Good names a file in the root, which Sqlite creates on open. Bad
            // names a file in a folder that does not exist, so opening that connection fails.
            Write("<configuration><dataSources>"
                + "<dataSource name=\"Good\" providerName=\"Mono.Data.Sqlite\" connectionString=\"Data Source=" + Path.Combine(Root, "good.db") + "\" />"
                + "<dataSource name=\"Bad\" providerName=\"Mono.Data.Sqlite\" connectionString=\"Data Source=" + Path.Combine(Root, "missing", "bad.db") + "\" />"
                + "</dataSources></configuration>", "Biz", "Config", "biz.config");

            // Exactly one row is expected, and it starts with the failing source's name, so the
            // source that opens is not reported.
            string row = Assert.Single(Rows("以下数据库配置不正确:"));
            Assert.Matches("^Bad\t.+", row);
        }

        [Fact]
        public void DllReference_ReportsAnAssemblyUnderBizWhoseReferenceIsMissing_BesideANativeDll()
        {
            // Lib is compiled outside Biz, so App's reference to it has nothing beside it under
            // Biz.
            string lib = Path.Combine(Folder("elsewhere"), "Lib.dll");
            Compile(lib, "public class Lib {}");
            Compile(Path.Combine(Folder("Biz"), "App.dll"), "public class App : Lib {}", references: new[] { lib });
            // The file has a .dll name but is not a managed assembly. The check is expected to get
            // past it and still report App.
            Write("MZ not a managed assembly", "Biz", "Native.dll");

            // No version attribute is compiled in, so both full names carry Version 0.0.0.0. The
            // row is the referring assembly's full name, a tab, then the missing reference's full
            // name.
            Assert.Contains("App, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null\tLib, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null",
                Rows("以下程序集存在引用错误，需要引用的程序集版本信息不正确，或者不存在:"));
        }

        [Fact]
        public void FolderRights_ReportALogFolderThatCannotBeCreated()
        {
            // Mono has no file ACLs, so only the branch that creates a missing folder runs here.
            string log = Path.Combine(Write("", "not-a-folder"), "Log");
            // The parent "not-a-folder" is an empty file, so Log cannot be created beneath it.
            // Setting BaseLogPath back to null in finally restores the appSettings or default
            // lookup.
            VALRELIOLogManager.BaseLogPath = log;
            try
            {
                // The log folder alone is expected, as one row holding its full path.
                Assert.Equal(new[] { log }, Rows("以下文件或文件夹需要设置为Everyone完全访问权限，若是svn相关的文件或文件夹最好是能清理掉:"));
            }
            finally
            {
                VALRELIOLogManager.BaseLogPath = null;
            }
        }

        [Fact]
        public void Metadata_MalformedAndRuleBreakingObjectsAreReported_AValidOneIsNot()
        {
            // Bad.xml is not well-formed, so deserializing it throws. It is expected as a format
            // row under its file name.
            Write("<Metadata FullName=\"Bad\"", "Biz", "Metadata", "Bad.xml");
            // Sales.Line breaks two rules. It has no Caption, and its BaseObject names an object
            // for which no file exists.
            Write("<Metadata FullName=\"Sales.Line\" BaseObject=\"Sales.Nothing\" />", "Biz", "Metadata", "Sales.Line.xml");
            // Sales.Order is valid. Its base Sales.Line exists as a file, and the reference rule
            // only checks that a file exists, even though that file itself fails validation.
            Write("<Metadata FullName=\"Sales.Order\" Caption=\"Order\" BaseObject=\"Sales.Line\" />", "Biz", "Metadata", "Sales.Order.xml");

            var report = DiagnosticReportManager.DiagnosticReport();
            Assert.StartsWith("Bad\t元数据格式出错", Assert.Single(Rows(report, "以下元数据XML文件结构与当前Runtime中使用的元数据定义不匹配：")));
            // Each row is the object name, the rule's attribute name without "Attribute", the
            // property and the message. Caption's row comes before BaseObject's, as MetadataObject
            // declares them.
            Assert.Equal(new[]
            {
                "Sales.Line\tRequired\tCaption\tThe Caption field is required.",
                "Sales.Line\tMetadataReference\tBaseObject\tThe metadata object 'Sales.Nothing' that BaseObject refers to does not exist.",
            }, Rows(report, "以下元数据未通过校验："));
        }

        [Fact]
        public void BinDirectory_ReportsBizAndMetadataAssemblies_NotThePlatformsOwn()
        {
            // The folder name is unique per run and sits in the bin that other tests share, so the
            // finally block deletes it with its contents.
            string folder = Path.Combine(EnvironmentContext.BinDirectory, "check060-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The files are empty, so the check must decide by file name alone. The upper-case
                // METADATA is still expected, while the platform's own .Biz.dll name is not.
                string[] files = new[] { "Sales.Biz.dll", "Sales.METADATA.dll", "VALRELIO.Runtime.Core.Biz.dll" }.Select(name => Path.Combine(folder, name)).ToArray();
                Array.ForEach(files, file => File.WriteAllText(file, ""));

                string[] rows = Rows("程序集位置放置错误:");
                Assert.Contains(files[0], rows);
                Assert.Contains(files[1], rows);
                Assert.DoesNotContain(files[2], rows);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SystemAssemblies_WithoutBusinessAssemblyInfo_AreReported()
        {
            // Only Sales.Biz.dll gets the BusinessAssemblyInfo.xml resource embedded, so Plain.dll
            // is the sole expected row.
            string info = Write("<BusinessAssemblyInfo />", "BusinessAssemblyInfo.xml");
            string system = Folder("Biz", "Assembly", "System");
            Compile(Path.Combine(system, "Sales.Biz.dll"), "class Sales {}", resource: info);
            Compile(Path.Combine(system, "Plain.dll"), "class Plain {}");

            Assert.Equal(new[] { Path.Combine(system, "Plain.dll") }, Rows("以下程序集不是元数据工成生成的程序集，不能放在Biz\\Assembly目录下:"));
        }

        [Fact]
        public void SystemAssemblies_WithoutTheirBizOrMetadataPair_AreReported()
        {
            // The files are empty, so the pairing goes by name. Sales has both its Biz and
            // Metadata files, while Lone has only Metadata and is the one row expected.
            Write("", "Biz", "Assembly", "System", "Sales.Biz.dll");
            Write("", "Biz", "Assembly", "System", "Sales.Metadata.dll");
            string lone = Write("", "Biz", "Assembly", "System", "Lone.Metadata.dll");

            Assert.Equal(new[] { lone }, Rows("以下程序集缺少与之对应的metadata或biz:"));
        }

        [Fact]
        public void DebugBuilds_AreReported_ReleaseBuildsAreNot()
        {
            string system = Folder("Biz", "Assembly", "System");
            // The debug build must appear and the release build must not. Contains is used so that
            // other rows in the section do not matter.
            Compile(Path.Combine(system, "Debug.dll"), "class Debug {}", debug: true);
            Compile(Path.Combine(system, "Release.dll"), "class Release {}");

            string[] rows = Rows("以下程序集不是Release版本:");
            Assert.Contains(Path.Combine(system, "Debug.dll"), rows);
            Assert.DoesNotContain(Path.Combine(system, "Release.dll"), rows);
        }
    }
}
