/*
 * Takes a password and an output path from the command line, then writes the Base64 encoding of
 * the password's UTF-8 bytes to that file.
 */
namespace Password
{
  using System;
  using System.IO;
  using System.Text;

  class Program
  {
    static void Main(string[] args)
    {
      Console.WriteLine("===============================================");
      Console.WriteLine("     Satin Interface Password Converter");
      Console.WriteLine("===============================================");
      Console.WriteLine("");

      // With any other argument count, it prints usage and writes nothing.
      if (args.Length != 2)
      {
        Console.WriteLine("Usage: password pwd file");
        Console.WriteLine("   pwd:  double-quoted password string (\"example\")");
        Console.WriteLine("   file: file name into which the encoded version will be written");
        return;
      }

      String password = args[0];
      // Trim strips only leading and trailing double quotes, so "abc" encodes as abc.
      byte[] passwordBytes = Encoding.UTF8.GetBytes(password.Trim(new[] { '\"' }));
      String base64EncodedPassword = Convert.ToBase64String(passwordBytes);
      // Creates or overwrites the file, with no trailing newline.
      File.WriteAllText(args[1], base64EncodedPassword);
    }
  }
}
