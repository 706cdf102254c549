/*
 * Computes a file's MD5 digest and returns it as lowercase hex, which is 32 characters for the
 * 16-byte hash. Any failure while opening or reading the file returns null instead of throwing, so
 * callers must accept null.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace DiagnosticTool
{
    public class HashCalculator
    {
        public static string Calculate(string file)
        {
            IEnumerable<byte> hash;
            var sb = new StringBuilder();
            try
            {
                using (var md5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(file))
                    {
                        hash = md5.ComputeHash(stream);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            foreach (var c in hash)
                sb.Append(c.ToString("x2"));
            return sb.ToString();
        }
    }
}
