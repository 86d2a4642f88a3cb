/*
 * Writes the lowercase hex SHA-1 of the file named by the first argument, hashing at most its
 * first 2 MiB, into the file named by the second.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Generator
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            var sha1 = new SHA1CryptoServiceProvider();
            byte[] data = File.ReadAllBytes(args[0]);
            // A 5 MiB file hashes only bytes 0 through 0x1FFFFF, while a shorter file is hashed
            // whole.
            byte[] hash = sha1.ComputeHash(data, 0, Math.Min(data.Length, 0x200000));
            StreamWriter sw = new StreamWriter(args[1]);
            sw.Write(BitConverter.ToString(hash).Replace("-", "").ToLower());
            sw.Close();
        }
    }
}
