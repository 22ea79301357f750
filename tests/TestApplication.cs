using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using VALRELIO.Runtime.Config;
using Xunit;

// The checks share the platform's static settings and the thread's UserData.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALRELIO.Runtime.Diagnostics.Tests
{
    /// <summary>
    /// An application folder made for one test, which the platform's settings point at; it is
    /// deleted afterwards.
    /// </summary>
    public class TestApplication : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "valrelio-" + Guid.NewGuid().ToString("N"));

        public TestApplication()
        {
            Directory.CreateDirectory(Root);
            VALRELIOConfigurationManager.AppDirectory = Root;
        }

        /// <summary>The path of a folder of the application, made with its parents.</summary>
        public string Folder(params string[] parts)
        {
            string path = Path.Combine(new[] { Root }.Concat(parts).ToArray());
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Writes a file of the application and returns its path.</summary>
        public string Write(string text, params string[] parts)
        {
            string path = Path.Combine(Folder(parts.Take(parts.Length - 1).ToArray()), parts.Last());
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>The rows of the check with this title, each as its cells joined by tabs.</summary>
        public static string[] Rows(List<DiagnositcResult> report, string title)
        {
            return report.Where(result => result.Title == title)
                .SelectMany(result => result.Data.Rows.Cast<DataRow>())
                .Select(row => string.Join("\t", row.ItemArray)).ToArray();
        }

        public static string[] Rows(string title)
        {
            return Rows(DiagnosticReportManager.DiagnosticReport(), title);
        }

        /// <summary>Compiles C# source with Mono's compiler into the assembly (a program where path ends in .exe) at path.</summary>
        public static void Compile(string path, string source, bool debug = false, string[] references = null, string resource = null)
        {
            var parameters = new CompilerParameters(references ?? new string[0], path)
            {
                GenerateExecutable = path.EndsWith(".exe"),
                IncludeDebugInformation = debug,
                CompilerOptions = debug ? "/optimize-" : "/optimize+",
            };
            if (resource != null) { parameters.EmbeddedResources.Add(resource); }
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            Assert.False(results.Errors.HasErrors, string.Join("\n", results.Output.Cast<string>()));
        }

        public virtual void Dispose()
        {
            VALRELIOConfigurationManager.AppDirectory = null;
            Directory.Delete(Root, true);
        }
    }
}
