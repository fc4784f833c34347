/*
 * Extensions on SQLite commands and streams: one binds a batch of named parameters, the other
 * reads a stream fully into a byte array.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace skill.adept.bridge
{
    static class DaoExtensions
    {
        /// <summary>
        /// Binds values[i] to the parameter @names[i]; the two lists must match one to one.
        /// </summary>
        public static void BindValues(this SQLiteCommand command, string[] names, params object[] values)
        {
            // The check runs before any parameter is added, so a mismatch leaves the command
            // unchanged.
            if (names.Length != values.Length)
                throw new ArgumentException($"{names.Length} parameter names for {values.Length} values");
            for (int i = 0; i < names.Length; i++)
                command.Parameters.AddWithValue("@" + names[i], values[i] ?? DBNull.Value);
        }

        public static byte[] ConvertToBytes(this Stream stream)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                // CopyTo starts at the stream's current position, so bytes already read before the
                // call are not included.
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
