/*
 * Calls the program's private static SplitCommands through reflection and checks how it splits a
 * script into commands.
 */
using System.Reflection;
using Xunit;

namespace AlwaysOnSyncronizer.Tests
{
    public class SplitCommandsTests
    {
        static string[] SplitCommands(string script)
        {
            // Program is looked up by name in the assembly that holds Servers, and Invoke gets a
            // null target because the method is static.
            MethodInfo split = typeof(Servers).Assembly.GetType("AlwaysOnSyncronizer.Program")
                .GetMethod("SplitCommands", BindingFlags.NonPublic | BindingFlags.Static);
            return (string[])split.Invoke(null, new object[] { script });
        }

        [Fact]
        public void Splits_only_at_semicolons_outside_literals_names_and_comments()
        {
            Assert.Equal(new[] { "SELECT 'a;b'", " PRINT 1" }, SplitCommands("SELECT 'a;b'; PRINT 1"));
            // A doubled quote stays inside the literal, and text after the last semicolon becomes
            // a final element even when empty.
            Assert.Equal(new[] { "SELECT 'it''s;x'", "" }, SplitCommands("SELECT 'it''s;x';"));
            Assert.Equal(new[] { "SELECT [a;b]", " SELECT \"c;d\"" }, SplitCommands("SELECT [a;b]; SELECT \"c;d\""));
            Assert.Equal(new[] { "-- a;b\nSELECT 1", "\n" }, SplitCommands("-- a;b\nSELECT 1;\n"));
        }
    }
}
