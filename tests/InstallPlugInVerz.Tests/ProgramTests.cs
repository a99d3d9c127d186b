/*
 * Runs the program's non-public static Main through reflection against an acad.exe.config in a
 * temporary folder, capturing what it prints. Each test then reads the saved XML back to check the
 * probing privatePath. The tests cover four behaviours: "+" appends a path once, "-" removes one,
 * wrong arguments print the help, and a missing probing element is created in the asm.v1
 * namespace.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Xunit;

namespace InstallPlugInVerz.Tests
{
    // Runs the program's own Main, as a user would from the command line, on an acad.exe.config in a fresh folder.
    public class ProgramTests
    {
        const String AsmV1 = "urn:schemas-microsoft-com:asm.v1";
        const String WithProbing = "<configuration><runtime><assemblyBinding xmlns=\"" + AsmV1 + "\"><probing privatePath=\"PlugIns;Support\" /></assemblyBinding></runtime></configuration>";

        /// <summary>
        /// Any exception Main throws reaches the test wrapped in a TargetInvocationException.
        /// </summary>
        static readonly MethodInfo Main = Assembly.Load("InstallPlugInVerz").GetType("InstallPlugInVerz.Program")
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder.
        /// </summary>
        readonly String acadFolder = Directory.CreateTempSubdirectory().FullName;

        String ConfigFile => Path.Combine(acadFolder, "acad.exe.config");

        String Run(params String[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                Main.Invoke(null, new object[] { args });
            }
            finally
            {
                // This runs in finally so that a throwing Main cannot leave Console.Out pointing
                // at this test's writer.
                Console.SetOut(console);
            }
            // An empty result means Main printed nothing, which the install and uninstall tests
            // treat as success.
            return output.ToString();
        }

        // The privatePath of the <probing> elements in the asm.v1 namespace, one entry each.
        String[] PrivatePaths()
        {
            XmlDocument saved = new XmlDocument();
            saved.Load(ConfigFile);
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(saved.NameTable);
            nsMgr.AddNamespace("ab", AsmV1);
            // The union also matches probing in no namespace, so a misplaced element fails the
            // assertion below instead of being silently missed.
            XmlNodeList probing = saved.SelectNodes("//probing | //ab:probing", nsMgr);
            String[] paths = new String[probing.Count];
            for (int i = 0; i < probing.Count; i++)
            {
                Assert.Equal(AsmV1, probing[i].NamespaceURI);
                // This is null when the attribute is absent, which keeps a missing attribute apart
                // from an empty one.
                paths[i] = probing[i].Attributes["privatePath"]?.Value;
            }
            return paths;
        }

        [Fact]
        public void InstallAppendsANewPathOnce()
        {
            File.WriteAllText(ConfigFile, WithProbing);

            Assert.Equal("", Run("+", "MyPlug", acadFolder));
            Assert.Equal(new[] { "PlugIns;Support;MyPlug" }, PrivatePaths());

            // " myplug " is expected to match the existing MyPlug despite its case and spaces, so
            // the list keeps three entries.
            Run("+", " myplug ", acadFolder);
            Assert.Equal(new[] { "PlugIns;Support;MyPlug" }, PrivatePaths());
        }

        [Fact]
        public void UninstallRemovesThePathAndLeavesAnAbsentOne()
        {
            File.WriteAllText(ConfigFile, WithProbing);

            // "plugins" removes "PlugIns" ignoring case, which leaves only "Support".
            Assert.Equal("", Run("-", "plugins", acadFolder));
            Assert.Equal(new[] { "Support" }, PrivatePaths());

            String before = File.ReadAllText(ConfigFile);
            Run("-", "MyPlug", acadFolder);
            Assert.Equal(before, File.ReadAllText(ConfigFile));
        }

        [Theory]
        [InlineData("+")]
        [InlineData("*", "MyPlug")]
        public void WrongArgumentsPrintTheHelpAndLeaveTheFile(params String[] args)
        {
            File.WriteAllText(ConfigFile, WithProbing);

            // "+" alone gives two arguments, and "*" is not an operation, so both should print the
            // help.
            String output = Run([.. args, acadFolder]);

            Assert.Contains("InstallPlugInVerz [+/-] [pathToPlugIn] [ACAD.exe-Path]", output);
            Assert.Equal(WithProbing, File.ReadAllText(ConfigFile));
        }

        [Theory]
        [InlineData("<configuration><startup /></configuration>")]
        [InlineData("<configuration><runtime><assemblyBinding xmlns=\"" + AsmV1 + "\" /></runtime></configuration>")]
        public void MissingProbingIsCreatedWhereUninstallFindsIt(String config)
        {
            File.WriteAllText(ConfigFile, config);

            Run("+", "PlugA", acadFolder);
            Run("+", "PlugA", acadFolder);
            Assert.Equal(new[] { "PlugA" }, PrivatePaths());

            Run("-", "PlugA", acadFolder);
            // Uninstalling the last entry leaves an empty privatePath rather than removing the
            // element.
            Assert.Equal(new[] { "" }, PrivatePaths());
        }

        [Fact]
        public void ProbingWithoutPrivatePathGetsTheAttribute()
        {
            File.WriteAllText(ConfigFile, "<configuration><runtime><assemblyBinding xmlns=\"" + AsmV1 + "\"><probing /></assemblyBinding></runtime></configuration>");

            Run("+", "PlugA", acadFolder);

            Assert.Equal(new[] { "PlugA" }, PrivatePaths());
        }
    }
}
