/*
 * Runs the Password program under mono and checks its effects: with a password and a file it
 * writes the Base64 text of the password, and with one argument it prints usage and writes
 * nothing.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class PasswordTests
    {
        static readonly string Exe = Programs.Exe("Password", "Password.exe");

        [Fact]
        public void WritesTheBase64OfTheUnquotedPassword()
        {
            string file = Path.Combine(Programs.TempDir(), "pw.txt");
            string output;
            // The password arrives wrapped in double quotes, which the program strips before
            // encoding; exit code 0 is expected.
            Assert.Equal(0, Programs.Mono(Exe, "'\"secret\"' " + file, out output));
            Assert.Equal("c2VjcmV0", File.ReadAllText(file));
        }

        [Fact]
        public void AnyOtherArgumentCountPrintsTheUsageAndWritesNothing()
        {
            string dir = Programs.TempDir();
            string output;
            Programs.Mono(Exe, "secret", out output, dir);
            Assert.Contains("Password Converter", output);
            Assert.Contains("Usage: password pwd file", output);
            // The working directory is a fresh empty folder, so any file written there would show
            // up here.
            Assert.Empty(Directory.GetFiles(dir));
        }
    }
}
